using System;
using System.Windows.Forms;
using Agilent.Physics;
using Agilent.Sa.EmbedX;

namespace EmbedxExample
{
    /// <summary>
    /// The caller's part: starts the embedded host, shows what it reports and ends it.
    /// EmbedxExample.exe [args] hands in a physics server; EmbedxExample.exe CHASSIS SLOT finds a module.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            IEmbedxHost host = EmbedxHost.Instance();
            int chassis = 0, slot = 0;
            bool byModule = args.Length == 2 && int.TryParse(args[0], out chassis) && int.TryParse(args[1], out slot);
            try
            {
                if (byModule)
                    host.Construct(chassis, slot);
                else
                    host.Construct(new PhysicsServer(), -1, -1, -1, args);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            Console.WriteLine("IsRunning: " + host.IsRunning);
            if (host.SocketPort != -1)
                Console.WriteLine("Telnet port: {0}, SCPI port: {1}, HiSLIP device: {2}", host.TelnetPort, host.ScpiPort, host.HiSLIPDeviceNumber);

            if (host.IsRunning)
            {
                if (!byModule)
                {
                    host.CreateDisplay();
                    host.ShowMainForm();
                }
                host.DisplayClosed += (sender, e) => Application.Exit();
                Application.Run();
            }
            host.Dispose();
        }
    }
}
