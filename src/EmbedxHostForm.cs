/*
 * WinForms main window of the host: a "Remote" label docked at its top stays until ExitRemoteMode
 * hides it, the close button can be disabled when the window is made, and MainFormClosed reports
 * that the window has closed.
 */
using System;
using System.Windows.Forms;
using Agilent.SA.IACUI;

namespace Agilent.Sa.EmbedX
{
    /// <summary>
    /// The WinForms main window of the embedded host. It starts in remote mode until the
    /// application has loaded.
    /// </summary>
    public class EmbedxHostForm : Form, IContainerForm, IEmbedxMainForm
    {
        private const int CS_NOCLOSE = 0x200;
        private readonly bool _disableCloseButton;
        private readonly Label _remoteLabel = new Label { Text = "Remote", Dock = DockStyle.Top };

        public EmbedxHostForm(string modelNumber, bool disableCloseButton)
        {
            Text = modelNumber;
            _disableCloseButton = disableCloseButton;
            Controls.Add(_remoteLabel);
        }

        public event Action MainFormClosed;

        public string PhysicsId { get; set; }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // CreateParams is read when the window handle is created, so the flag stored by
                // the constructor is applied then; CS_NOCLOSE is the Win32 class style that
                // disables Close on the window menu and title bar.
                if (_disableCloseButton)
                    cp.ClassStyle |= CS_NOCLOSE;
                return cp;
            }
        }

        public void SetVisible(bool visible)
        {
            Visible = visible;
        }

        public void ShowMainForm()
        {
            Show();
            BringToFront();
            Activate();
        }

        public void ExitRemoteMode()
        {
            _remoteLabel.Visible = false;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Raised after the base call, so FormClosed handlers run first; with no subscriber
            // nothing is raised.
            MainFormClosed?.Invoke();
        }
    }
}
