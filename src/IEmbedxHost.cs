/*
 * Contract for the driving program: Construct with a physics server, ports and arguments, or with
 * a chassis and slot, then CreateDisplay and ShowMainForm; DisplayClosed tells of the window
 * closing, and Dispose ends the host.
 */
using System;
using Agilent.Physics;

namespace Agilent.Sa.EmbedX
{
    /// <summary>
    /// The host's public face to the program that drives the instrument.
    /// </summary>
    public interface IEmbedxHost : IDisposable
    {
        void Construct(IPhysicsServer phyServer, int scpiPort, int telnetPort, int hiSLIPDeviceNumber, string[] args);
        void Construct(int chassisNumber = -1, int slotNumber = -1, bool disableCloseButton = false);
        void CreateDisplay();
        void ShowMainForm();
        bool IsRunning { get; }
        int TelnetPort { get; }
        int ScpiPort { get; }
        int SocketPort { get; }
        int HiSLIPDeviceNumber { get; }
        event EventHandler DisplayClosed;
    }
}
