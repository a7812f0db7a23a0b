using System;

namespace Agilent.Sa.EmbedX
{
    /// <summary>
    /// The embedded host's main window, as the host drives it.
    /// </summary>
    public interface IEmbedxMainForm
    {
        string PhysicsId { get; set; }
        void SetVisible(bool visible);
        void ShowMainForm();
        void ExitRemoteMode();
        event Action MainFormClosed;
    }
}
