using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Agilent.Physics;
using Agilent.SA.IACUI;
using Agilent.SA.SystemApplication;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using Agilent.SA.xSA;
using Keysight.Ccl.Api.UI.Scpi;
using Microsoft.Win32;
using Xsa.Presentation.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.Sa.EmbedX.Tests
{
    public class HostTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new test class object for each test, so every test takes whatever
        /// EmbedxHost.Instance() returns at that moment.
        /// </summary>
        readonly EmbedxHost _host = EmbedxHost.Instance();

        /// <summary>
        /// Runs after each test; it asks Instance() again because some tests leave a different host
        /// in place than _host.
        /// </summary>
        public void Dispose()
        {
            EmbedxHost.Instance().Dispose();
            // Builds the names the host holds, such as "Agilent.SA.xSA.exe_Left";
            // ReleaseSingleInstance deletes a hold file only when it names this process, so a name
            // that is not held is left alone.
            foreach (string config in new[] { "Left", "Right" })
                SingleApplication.ReleaseSingleInstance(SingleApplication.CreateMutexName("Agilent.SA.xSA.exe", config));
        }

        /// <summary>
        /// Assert.Throws matches the exact type, so a subclass of Exception would fail here just as
        /// a different message would.
        /// </summary>
        static void StopsAtLicence(Action construct)
        {
            Assert.Equal("No licensed applications installed.", Assert.Throws<Exception>(construct).Message);
        }

        /// <summary>
        /// Passes -1 for the SCPI port, the telnet port and the HiSLIP device number, which is how
        /// these tests ask for no particular port.
        /// </summary>
        void ConstructWithPhysics(params string[] args)
        {
            StopsAtLicence(() => _host.Construct(new PhysicsServer(), -1, -1, -1, args));
        }

        /// <summary>
        /// WinForms windows need a single-threaded apartment. An exception on another thread would
        /// not fail the test, so it is caught there and rethrown on the test thread with the
        /// original as its inner exception.
        /// </summary>
        static void OnStaThread(Action action)
        {
            Exception failure = null;
            Thread thread = new Thread(() => { try { action(); } catch (Exception e) { failure = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception("On the STA thread", failure);
        }

        /// <summary>
        /// Listening on loopback makes the port show among the active TCP listeners; callers
        /// dispose the returned listener's Server socket to free it.
        /// </summary>
        static TcpListener Hold(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        [Fact]
        public void RequestedPortsAreReportedAfterTheLicenceCheckRefuses()
        {
            // The argument order is SCPI port, telnet port, HiSLIP device number; the requested
            // values are expected back even though Construct threw, and the socket port is
            // expected to equal the SCPI port.
            StopsAtLicence(() => _host.Construct(new PhysicsServer(), 6025, 6023, 2, new string[0]));

            Assert.False(_host.IsRunning);
            Assert.Equal(6023, _host.TelnetPort);
            Assert.Equal(6025, _host.ScpiPort);
            Assert.Equal(6025, _host.SocketPort);
            Assert.Equal(2, _host.HiSLIPDeviceNumber);
        }

        [Fact]
        public void UnaskedPortsAreTheFirstFreeFromTheDefaults()
        {
            // With 5023 held, the telnet default moves to 5024; the SCPI default 5025 is free and
            // stays.
            using (Hold(5023).Server)
                ConstructWithPhysics();

            Assert.Equal(5024, _host.TelnetPort);
            Assert.Equal(5025, _host.ScpiPort);
            Assert.Equal(0, _host.HiSLIPDeviceNumber);
        }

        [Fact]
        public void ScpiPortMovesPastTheTelnetPortWhenTheyMeet()
        {
            // With 5023 and 5024 held, telnet lands on 5025, the SCPI default, so SCPI is expected
            // to move one further to 5026.
            using (Hold(5023).Server)
            using (Hold(5024).Server)
                ConstructWithPhysics();

            Assert.Equal(5025, _host.TelnetPort);
            Assert.Equal(5026, _host.ScpiPort);
        }

        [Fact]
        public void ModuleInChassisAndSlotIsMadeCurrentWithItsPorts()
        {
            // Chassis 1, slot 2 selects the Left module, whose listed ports replace the defaults.
            StopsAtLicence(() => _host.Construct(1, 2));

            Assert.Equal("Left", xSAConfiguration.Instance.CurrentProcessConfigName);
            Assert.Equal(7023, _host.TelnetPort);
            Assert.Equal(7025, _host.ScpiPort);
            Assert.Equal(3, _host.HiSLIPDeviceNumber);
        }

        [Fact]
        public void ModuleWithUnsetPortsFallsBackToTheDefaults()
        {
            // Right is found at chassis 1, slot 4, but its ports are -1, so the defaults 5023,
            // 5025 and 0 are expected.
            StopsAtLicence(() => _host.Construct(1, 4));

            Assert.Equal(5023, _host.TelnetPort);
            Assert.Equal(5025, _host.ScpiPort);
            Assert.Equal(0, _host.HiSLIPDeviceNumber);
        }

        [Fact]
        public void CreateXHostWithoutArgsMakesThePhysicsIdTheProcess()
        {
            // With no arguments the physics id names the process, with its colon replaced by an
            // underscore: "host:1" becomes "host_1".
            StopsAtLicence(() => _host.CreateXHost("M90XA", new PhysicsServer(), "host:1"));

            Assert.Equal("host_1", xSAConfiguration.Instance.CurrentProcessConfigName);
        }

        [Fact]
        public void SecondStartForTheSameConfigurationIsRefused()
        {
            // The first start holds Right even though it stops at the licence check, so the second
            // start on the same configuration is expected to fail with a message naming Right.
            StopsAtLicence(() => _host.Construct(1, 4));

            Exception e = Assert.Throws<Exception>(() => EmbedxHost.Instance().Construct(1, 4));
            Assert.StartsWith("An instance of ", e.Message);
            Assert.Contains("Right", e.Message);
        }

        [Fact]
        public void MasterDocumentsAreCopiedToTheUsersDocuments()
        {
            // A folder with a fresh Guid name inside the master folder cannot collide with
            // anything already in the user's documents.
            string master = Path.Combine(Path.GetDirectoryName(typeof(EmbedxHost).Assembly.Location), "My Documents Master");
            string folder = "embedx-test-" + Guid.NewGuid();
            string copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), folder);
            Directory.CreateDirectory(Path.Combine(master, folder));
            File.WriteAllText(Path.Combine(master, folder, "preset.state"), "preset");
            try
            {
                ConstructWithPhysics();

                // Polls for up to 100 × 100 ms = 10 s, since the copy may finish after Construct
                // has thrown.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(copy, "preset.state")); i++)
                    Thread.Sleep(100);
                Assert.Equal("preset", File.ReadAllText(Path.Combine(copy, "preset.state")));
            }
            finally
            {
                // Both trees are removed even when the assertion fails.
                Directory.Delete(master, true);
                if (Directory.Exists(copy))
                    Directory.Delete(copy, true);
            }
        }

        [Fact]
        public void OnlyFolderDifferencesThatTheMasterHasCallForACopy()
        {
            // No change and a file that exists only in the destination both leave the copy
            // unneeded; a newer master folder, a missing subfolder, a renamed file and a changed
            // file time on either side all require it.
            Assert.False(CopyRequired((src, dst) => { }));
            Assert.False(CopyRequired((src, dst) => File.WriteAllText(Path.Combine(dst, "extra.txt"), "")));
            Assert.True(CopyRequired((src, dst) => Directory.SetLastWriteTimeUtc(src, DateTime.UtcNow)));
            Assert.True(CopyRequired((src, dst) => Directory.Delete(Path.Combine(dst, "Sub"), true)));
            Assert.True(CopyRequired((src, dst) => File.Move(Path.Combine(dst, "top.txt"), Path.Combine(dst, "other.txt"))));
            Assert.True(CopyRequired((src, dst) => File.SetLastWriteTimeUtc(Path.Combine(dst, "Sub", "f.txt"), DateTime.UtcNow)));
            Assert.True(CopyRequired((src, dst) => File.SetLastWriteTimeUtc(Path.Combine(src, "Sub", "f.txt"), DateTime.UtcNow)));
        }

        /// <summary>
        /// Builds two identical trees stamped with one fixed time, applies the change and calls the
        /// host's private static CopyOfMasterRequired(src, dst) through reflection.
        /// </summary>
        static bool CopyRequired(Action<string, string> change)
        {
            string root = Path.Combine(Path.GetTempPath(), "embedx-trees-" + Guid.NewGuid());
            string src = Path.Combine(root, "src"), dst = Path.Combine(root, "dst");
            DateTime time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            foreach (string dir in new[] { src, dst })
            {
                Directory.CreateDirectory(Path.Combine(dir, "Sub"));
                File.WriteAllText(Path.Combine(dir, "top.txt"), "");
                File.WriteAllText(Path.Combine(dir, "Sub", "f.txt"), "");
                // Writing files updates their folders' times, so all files are stamped first, then
                // Sub, then the root.
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    File.SetLastWriteTimeUtc(file, time);
                Directory.SetLastWriteTimeUtc(Path.Combine(dir, "Sub"), time);
                Directory.SetLastWriteTimeUtc(dir, time);
            }
            change(src, dst);
            try
            {
                MethodInfo rule = typeof(EmbedxHost).GetMethod("CopyOfMasterRequired", BindingFlags.NonPublic | BindingFlags.Static);
                return (bool)rule.Invoke(null, new object[] { src, dst });
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void FirmwareVersionIsTheRegistryValueAndEmptyWhenAbsent()
        {
            // Writes the value under HKLM_Common, so the test needs write access to the local
            // machine hive.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKeys.HKLM_Common))
            {
                key.SetValue("FirmwareVersion", "A.01.02");
                Assert.Equal("A.01.02", _host.Version);
                key.DeleteValue("FirmwareVersion");
            }
            // Once the value is deleted, the static FirmwareVersion is expected to be empty rather
            // than null.
            Assert.Equal("", EmbedxHost.FirmwareVersion);
        }

        [Fact]
        public void DisplayIsTheWindowWithTheModelTitleAndPhysicsId()
        {
            // The host is constructed first, and the display is then created on an STA thread.
            ConstructWithPhysics();

            OnStaThread(() =>
            {
                _host.PhysicsId = "host:1";
                // The form is expected to be registered as the IContainerForm service, titled with
                // the given text and carrying the PhysicsId set beforehand; the host's Visible
                // property is expected to show and hide it.
                _host.CreateDisplay("Sample analyzer", false);
                EmbedxHostForm form = (EmbedxHostForm)InstrumentServiceProvider.GetService<IContainerForm>();

                Assert.True(_host.IsDisplayCreated);
                Assert.Equal("Sample analyzer", form.Text);
                Assert.Equal("host:1", form.PhysicsId);
                _host.ShowMainForm();
                Assert.True(form.Visible);
                _host.Visible = false;
                Assert.False(form.Visible);
                _host.Visible = true;
                Assert.True(form.Visible);
                // Closing ends the window before the thread is joined.
                form.Close();
            });
        }

        [Fact]
        public void WpfXAMakesTheWpfWindowTitledWithThePhysicsId()
        {
            // The "WpfXA" argument is expected to choose the WPF presentation, whose window title
            // ends with a space and the physics id.
            ConstructWithPhysics("WpfXA");

            Assert.Equal(UiType.Wpf, InstrumentServiceProvider.GetService<IPresentation>().UiType);
            OnStaThread(() =>
            {
                _host.PhysicsId = "host:1";
                _host.CreateDisplay();
                EmbedxHostWpf window = (EmbedxHostWpf)InstrumentServiceProvider.GetService<IContainerForm>();

                Assert.EndsWith(" host:1", window.WindowTitle);
            });
        }

        [Fact]
        public void ClosingTheWindowTearsDownReleasesTheInstanceAndTellsTheCaller()
        {
            // Starts as Left, so the later restart would be refused if closing did not release
            // that hold.
            StopsAtLicence(() => _host.Construct(1, 2));
            bool closed = false;
            _host.DisplayClosed += (sender, e) => closed = true;

            OnStaThread(() =>
            {
                _host.CreateDisplay();
                _host.ShowMainForm();
                ((EmbedxHostForm)InstrumentServiceProvider.GetService<IContainerForm>()).Close();
            });

            // DisplayClosed must have fired by the time the STA thread has been joined.
            Assert.True(closed);
            Assert.Null(InstrumentServiceProvider.GetService<IScpiInfo>());
            // Teardown is expected to remove the SCPI info service and make Instance() return a
            // new host.
            Assert.NotSame(_host, EmbedxHost.Instance());
            // Reaching the licence check again, rather than the "An instance of" refusal, shows
            // the Left hold was released.
            StopsAtLicence(() => EmbedxHost.Instance().Construct(1, 2));
        }

        /// <summary>
        /// Fake lifecycle that records SavePowerDownState and Exit, and reports the exit as
        /// complete at once.
        /// </summary>
        class HostLifeCycle : IHostLifeCycle
        {
            public bool Saved, Exited;
            public void SavePowerDownState() { Saved = true; }
            public void Exit() { Exited = true; }
            public bool WaitForExitComplete(int milliseconds) { return true; }
        }

        [Fact]
        public void ShutdownTearsDownAndClearsEveryService()
        {
            ConstructWithPhysics();
            HostLifeCycle lifeCycle = new HostLifeCycle();
            InstrumentServiceProvider.AddService<IHostLifeCycle>(lifeCycle);

            // Shutdown is expected to call both SavePowerDownState and Exit on the registered
            // lifecycle, remove the SCPI info service and leave a new host behind Instance().
            _host.ShutdownXHost();

            Assert.True(lifeCycle.Exited);
            Assert.True(lifeCycle.Saved);
            Assert.Null(InstrumentServiceProvider.GetService<IScpiInfo>());
            Assert.NotSame(_host, EmbedxHost.Instance());
        }
    }
}
