/*
 * Boots an embedded instrument runtime inside the calling process as a singleton, and can
 * optionally show a display for it. The public Construct overloads all lead into one private
 * Construct. That method works out the product family from a model name, sets up configuration and
 * paths, resolves ports, and (for families other than ProductFamilyM90XA) blocks a second instance
 * per process configuration with a named mutex. It then registers a long chain of services with
 * InstrumentServiceProvider in a fixed order before starting SCPI and alignment. CreateDisplay
 * must run on an STA thread and builds either a WPF or a WinForms main form. Closing that form, or
 * calling Dispose, goes through Exit, which tears down once under a lock. A background copy of a
 * "My Documents Master" folder into the personal folder is started early in Construct and waited
 * on near its end.
 */
using Agilent.Physics;
using Agilent.SA.AppCommon;
using Agilent.SA.BaseInterfaces;
using Agilent.SA.BebopService;
using Agilent.SA.Utils;
using Agilent.SA.ScpiServer;
using Agilent.SA.SystemApplication;
using Agilent.Sa.SystemBase;
using Agilent.SA.SystemInternal;
using Agilent.SA.InstInterfaces;
using Agilent.SA.IAC;
using Agilent.SA.IACUI;
using Agilent.SA.MAC;
using Agilent.SA.MessageService;
using Agilent.SA.Web;
using Agilent.Sa.SystemBase.Misc;
using Agilent.SA.xSA;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xsa.InstConfiguration;
using Keysight.Ccl.Api.UI.Scpi;
using Keysight.SA.Data;
using Keysight.SA.InstConfInterfaces;
using Xsa.Presentation.Host;

namespace Agilent.Sa.EmbedX
{
    /// <summary>
    /// Fields used here but not declared here, such as _mainForm, _iac, _scpiServer and _diagStats,
    /// come from MainBase. This class decides how and in what order they are filled for an embedded
    /// host.
    /// </summary>
    public class EmbedxHost : MainBase, IEmbedxHost
    {
        /// <summary>
        /// Static lock guarding both _instance and the _displayClosed subscriber list.
        /// </summary>
        private static readonly object Padlock = new object();
        /// <summary>
        /// The single host handed out by Instance(). It is cleared by the finalizer and by Exit, so
        /// a later Instance() call builds a fresh, unconstructed host.
        /// </summary>
        private static EmbedxHost _instance;
        /// <summary>
        /// Static, so license components start at most once per process, even when a new host is
        /// constructed after an earlier one has exited.
        /// </summary>
        private static bool _licenseComponentsStarted = false;

        /// <summary>
        /// Set inside Exit under _disposeLock, so the teardown body runs only on the first call.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Becomes true only at the end of the private Construct, after background tasks are
        /// joined. An early return or an exception leaves it false.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Remembered visibility. The setter also forwards to the form, while CreateDisplay sets it
        /// true without calling the form.
        /// </summary>
        private bool _isVisible;
        /// <summary>
        /// Chosen from the first command-line argument. It selects both the registered presentation
        /// type and which form class CreateDisplay builds.
        /// </summary>
        private bool _isWpfUI;

        public PhysicsRequestFactory EmbedXPhysicsRequestFactory
        { get { return _embedXPhysicsRequestFactory; } set { _embedXPhysicsRequestFactory = value; } }
        /// <summary>
        /// Filled only when Construct built physics itself through PreparePhysics, which happens
        /// when no IPhysicsServer was passed in.
        /// </summary>
        PhysicsRequestFactory _embedXPhysicsRequestFactory;
        // asynchronously notified of the close of underlying window
        event EventHandler _displayClosed;
        /// <summary>
        /// A lock separate from Padlock, used only to serialise Exit.
        /// </summary>
        readonly Object _disposeLock = new object();
        /// <summary>
        /// Reset at the start of Construct and set on the first ApplicationLoadCompleted that
        /// arrives while a form exists. This makes the display enable and the exit from remote mode
        /// happen once per construction.
        /// </summary>
        bool _applicationLoaded;
        /// <summary>
        /// Holds the physics id before a form exists; CreateDisplay later pushes it into the new
        /// form through the PhysicsId setter.
        /// </summary>
        private string _physicsId = "";
        /// <summary>
        /// Filled only on the mutex-guarded path in Construct. Exit releases this name when the
        /// form closes; for ProductFamilyM90XA it stays empty.
        /// </summary>
        private string _mutexProcConfigName = "";
        /// <summary>
        /// The main form seen through its interface. It is null until CreateDisplay runs, or when
        /// the form does not implement IEmbedxMainForm, so every use is null-checked.
        /// </summary>
        private IEmbedxMainForm _embedxMainForm;
        /// <summary>
        /// Backing field for UsesSerialNumber. The parameterless Construct sets it true before
        /// configuration is loaded and compared.
        /// </summary>
        private bool _usesSerialNumber;
        /// <summary>
        /// Assigned only for a WPF display in the ProductFamilyM90XA family; otherwise the empty
        /// title is passed to the WPF form.
        /// </summary>
        private string _windowTitle = "";
        /// <summary>
        /// Set at the start of Construct. It decides the mutex guard, the steps run only for
        /// ProductFamilyVXT, automatic display creation, the SingleMeas call and which teardown
        /// branches run.
        /// </summary>
        private ProductFamilyEnum prodFamily = ProductFamilyEnum.ProductFamilyUnknown;

        #region Properties

        #region Host Instance
        /* EmbedxHost is singleton */
        private EmbedxHost()
        {
        }

        /* Note about finalization: will be called */
        ~EmbedxHost()
        {
            // Clears the singleton slot under the same lock that Instance() uses.
            lock (Padlock)
            {
                if (_instance != null)
                {
                    _instance = null;
                }
            }
        }

        /// <summary>
        /// Creates the host lazily under Padlock so that concurrent first callers get the same
        /// object. The private constructor does nothing, so a Construct overload must be called
        /// before the host does any work.
        /// </summary>
        public static EmbedxHost Instance()
        {
            lock (Padlock)
            {
                if (_instance == null)
                {
                    _instance = new EmbedxHost();
                }
            }
            return _instance;
        }

        /// <summary>
        /// Lets a caller test for an existing host without creating one as a side effect.
        /// </summary>
        public static bool InstanceAlreadyExists
        {
            get
            {
                lock (Padlock)
                {
                    return _instance != null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Read from the common registry key on every access; nothing is cached.
        /// </summary>
        public static string FirmwareVersion
        {
            get
            {
                string firmwareVersion = "";
                RegHelper.TryGetKeyValue(RegistryKeys.HKLM_Common, "FirmwareVersion", out firmwareVersion);
                return firmwareVersion;
            }
        }

        public string Version
        {
            get
            {
                return FirmwareVersion;
            }
        }

        /// <summary>
        /// Reads the telnet port that Construct resolved and stored through ScpiInfo.UpdatePorts.
        /// The IScpiInfo service only exists after that step.
        /// </summary>
        public int TelnetPort
        {
            get
            {
                return InstrumentServiceProvider.GetService<IScpiInfo>().TelnetPort;
            }
        }

        /// <summary>
        /// Same source as SocketPort below. That property returns -1 when IScpiInfo is not
        /// registered, while this one reads the service directly.
        /// </summary>
        public int ScpiPort
        {
            get
            {
                return InstrumentServiceProvider.GetService<IScpiInfo>().SocketPort;
            }
        }

        /// <summary>
        /// Returns -1 when IScpiInfo is not registered, for example before Construct reaches that
        /// step.
        /// </summary>
        public int HiSLIPDeviceNumber
        {
            get
            {
                IScpiInfo scpiInfo = InstrumentServiceProvider.GetService<IScpiInfo>();
                if (scpiInfo != null)
                    return scpiInfo.HiSlipDeviceNumber;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Once a form exists it holds the authoritative id; before that the private field is used.
        /// The setter always stores locally and also copies to the form when there is one.
        /// </summary>
        public string PhysicsId
        {
            get {
                if (_embedxMainForm == null)
                    return this._physicsId;
                else
                    return _embedxMainForm.PhysicsId;
            }
            set {
                this._physicsId = value;
                if (_embedxMainForm != null)
                    _embedxMainForm.PhysicsId = this._physicsId;
            }
        }

        /// <summary>
        /// Does nothing until a form exists, so a Visible assignment made before CreateDisplay is
        /// only remembered in _isVisible.
        /// </summary>
        void SetVisible(bool visible)
        {
            _embedxMainForm?.SetVisible(visible);
        }

        public bool Visible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                SetVisible(_isVisible);
            }
        }

        /// <summary>
        /// Does nothing when no display has been created.
        /// </summary>
        public void ShowMainForm()
        {
            _embedxMainForm?.ShowMainForm();
        }

        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
        }
        #endregion

        /// <summary>
        /// Virtual so derived hosts can change it. Construct copies this value into the loaded
        /// configuration whenever the two differ.
        /// </summary>
        protected virtual bool UsesSerialNumber { get { return _usesSerialNumber; } set { _usesSerialNumber = value; } }
        /// <summary>
        /// Passed to LoadXSAConfiguration when Construct has to load configuration itself.
        /// </summary>
        protected virtual  bool SaveModelConfigFile
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Uses a default model name and a placeholder physics id, and leaves chassis and slot at
        /// -1, so no PXI slot search happens.
        /// </summary>
        public void Construct(IPhysicsServer phyServer, int scpiPort, int telnetPort, int hiSLIPDeviceNumber, string[] args)
        {
            Construct("M90XA", phyServer, "UnknownPhysicsId", scpiPort, telnetPort, hiSLIPDeviceNumber, args);
        }

        private void Construct(string modelName, IPhysicsServer phyServer, string physicsId, int scpiPort, int telnetPort, int hiSLIPDeviceNumber, string[] args)
        {
            Construct(modelName, phyServer, physicsId, scpiPort, telnetPort, hiSLIPDeviceNumber, -1, -1, false, args);
        }

        /// <summary>
        /// Passes no physics server, so Construct takes the default-configuration path with isCCM
        /// true and ports resolved later from the process configuration. UsesSerialNumber is set
        /// first because Construct reads it while loading configuration.
        /// </summary>
        public void Construct(int chassisNumber = -1, int slotNumber = -1, bool disableCloseButton = false)
        {
            UsesSerialNumber = true;
            Construct("VXT", null, "", -1, -1, -1, chassisNumber, slotNumber, disableCloseButton, new string[] {});
        }

        /// <summary>
        /// Step order matters: each service is registered before the steps that look it up. The
        /// only early return is when no module matches the given chassis and slot; that path shows
        /// a message, returns and leaves _isRunning false.
        /// </summary>
        private void Construct(string modelName, IPhysicsServer phyServer, string physicsId, int scpiPort, int telnetPort, int hiSLIPDeviceNumber,
            int chassisNumber, int slotNumber, bool disableCloseButton, string[] args)
        {
            // Reused for several timed steps. Each Start, Stop and Reset round records one figure
            // into _diagStats.
            Stopwatch watch = new Stopwatch();

            // ensure proper reset
            StaticResetHandler.Register(typeof(IdGenerator), IdGenerator.Reset);

            // determine platform type based off CCM product name or commandline definition
            prodFamily = ProductNames.GetProductFamilyFromModelNumber(ProductNames.GetModelNumberFromModelName(modelName, RegAndConfigHelper.OnProductNameValueAccessError), RegAndConfigHelper.OnProductNameValueAccessError);

            // waiting for ApplicationLoadCompleted will be specific to each UI (which inherit EmbedxHost)
            _applicationLoaded = false;
            // Sets the current directory so relative paths resolve against the executable's
            // folder.
            Environment.CurrentDirectory = Application.StartupPath;

            // Do a quick check for WpfUI here
            // Any object instantiation (e.g., file I/O) under a whole tree of various code functions placed before 'WpfUI' detection will execute on the .NET Main thread (STA)
            // Since there are COM objects such as WPF controls and Direct2D 1.1 objects instantiated afterwards, this will cause System.AccessViolationException's being thrown.
            if (args.Length > 0 && args[0] == "WpfXA")
            {
                _isWpfUI = true;
            }

            // File path readiness
            string tempPhysicsId = physicsId;
            if (!String.IsNullOrEmpty(tempPhysicsId))
            {
                // Colons are replaced because this value becomes the "Process" override argument,
                // so "host:1" becomes "host_1". The unmodified physicsId is still used later to
                // decide client-side buffering.
                tempPhysicsId = tempPhysicsId.Replace(":", "_");
            }
            // True only on the null-server path. In that case no override arguments are built, and
            // process and ports come from the command line and configuration.
            bool isCCM = false;
            StringDictionary optionalArgs = null;

            // The path manager is created once per process, and later constructions reuse it.
            if (!PathManager.IsLoaded)
            {
                string startupPath = Application.StartupPath;
                // From Client Exe to '/Program/Win10_64' (OR /Program/x64 if Win10 SDK)
                string runningDirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                PathManager.CreateInstance(startupPath, runningDirPath, true);
            }

            if (phyServer == null)  // Assumes equal to phyServer is null & uses defaults
            {
                xSAConfiguration.CreateInstance("N/A", null, true);
                isCCM = true;
                // The slot search runs only when both a chassis and a slot were given.
                if ((slotNumber > -1) && (chassisNumber > -1))
                {
                    // The argument count doubles as the success flag: a match appends one
                    // "/Process:<name>" argument. For example, empty args with a matching
                    // configuration "X" become {"/Process:X"}, so the count goes from 0 to 1.
                    int numArgsBeforeModuleCheck = args.Length;
                    foreach (IProcessConfigMaintenance procConfig in xSAConfiguration.MaintenanceInstance.Configs.Values)
                    {
                        // Configurations in the HWnoConfig state are skipped, and the break makes
                        // the first matching configuration win.
                        if (procConfig.HWStatus != HWStatusEnum.HWnoConfig &&
                            procConfig.ChassisNumber == chassisNumber && procConfig.SlotNumber == slotNumber)
                        {
                            List<string> listArgs = new List<string>(args);
                            listArgs.Add("/Process:" + procConfig.ConfigurationName);
                            args = listArgs.ToArray();
                            xSAConfiguration.MaintenanceInstance.SetCurrentProcessConfig(procConfig.ConfigurationName);
                            break;
                        }
                    }

                    if (numArgsBeforeModuleCheck == args.Length)
                    {
                        // The caller gets a message box and a silent return rather than an
                        // exception, leaving the host unconstructed.
                        MessageBox.Show(String.Format("No installed module is found in chassis {0} slot {1}", chassisNumber, slotNumber), "Invalid PXI Address", MessageBoxButtons.OK);
                        return;
                    }
                }
            }

            // override arguments if needed
            optionalArgs = new StringDictionary();
            // Override arguments are built only when the caller supplied a physics server.
            if (!isCCM)
            {
                if (!String.IsNullOrEmpty(physicsId))
                    optionalArgs.Add("Process", tempPhysicsId);

                // Any value of -1 or less means a free port is searched for, starting at 5023.
                if (telnetPort <= -1)
                    telnetPort = PortUtil.GetNextAvailablePort(5023);
                optionalArgs.Add("TelnetPort", telnetPort.ToString());

                // The SCPI search starts at 5025. If it lands on the telnet port, for example when
                // the telnet search itself returned 5025, it is repeated from telnetPort + 1.
                if (scpiPort <= -1)
                {
                    scpiPort = PortUtil.GetNextAvailablePort(5025);
                    // Ensuring Scpi and Telnet ionterface don't use the same number as a port
                    if(scpiPort == telnetPort) 
                        scpiPort = PortUtil.GetNextAvailablePort(telnetPort + 1);
                }
                optionalArgs.Add("SocketPort", scpiPort.ToString());

                // The HiSLIP override is added only when a device number was given; otherwise
                // arguments and configuration decide it.
                if (hiSLIPDeviceNumber > -1)
                    optionalArgs.Add("HiSLIPDeviceNumber", hiSLIPDeviceNumber.ToString());
            }
            // An empty dictionary is turned into null so that Arguments receives no overrides at
            // all.
            if (optionalArgs.Count == 0)
                optionalArgs = null;

            // parse args
            Arguments appArgs = new Arguments(args, optionalArgs);

            // let user know to attach if desired
            WaitForDebugAttach(appArgs);
            
            // Configuration is loaded only if no IxSAConfiguration service exists yet. An empty
            // model name is passed as null.
            if (InstrumentServiceProvider.GetService<IxSAConfiguration>() == null)
                LoadXSAConfiguration(appArgs, string.IsNullOrEmpty(modelName) ? null : modelName, UsesSerialNumber, SaveModelConfigFile);

            // Make sure we're set properly with the right key info.
            IxSAConfigMaintenance sa = xSAConfiguration.MaintenanceInstance;
            // Copies the host's serial-number choice into the loaded configuration when they
            // disagree.
            if (sa.UsesSerialNumber != UsesSerialNumber)
            {
                sa.UsesSerialNumber = UsesSerialNumber;
            }

            // get the key info we need to run
            IProcessConfigMaintenance processConfigMaintenance = sa.GetMaintenanceInterface(sa.CurrentProcessConfig);

            // The single-instance guard is skipped for ProductFamilyM90XA, which leaves
            // _mutexProcConfigName empty.
            if(ProductFamilyEnum.ProductFamilyM90XA != prodFamily)
            {
                // first instance handler assumes that the process is the one we'll use
                _mutexProcConfigName = SingleApplication.CreateMutexName("Agilent.SA.xSA.exe", xSAConfiguration.Instance.CurrentProcessConfigName);

                // see if we're already running for given instrument, bail if yes
                if (SingleApplication.IsAlreadyRunning(_mutexProcConfigName, false, true))
                {
                    string procName = SingleApplication.GetProcConfigDisplayName("Agilent.SA.xSA.exe",
                        xSAConfiguration.Instance.CurrentProcessConfigName);
                    string error = "An instance of " + procName + " is already running, and it could not be closed automatically. Please close the other instance of " +
                        procName + " before proceeding. Check if the process is running under a different user.";
                    MessageLogger.Instance.Publish("EmbedX::Construct, " + error, EventLogEntryType.Error);
                    // Throwing here leaves the singleton allocated but not running.
                    throw new Exception(error);
                }
                SingleApplication.IsAlreadyRunning(_mutexProcConfigName, true, true);
            }

            if (_isWpfUI)
            {
                InstrumentServiceProvider.AddService<IPresentation>(new XPresentation(UiType.Wpf));
            }
            else
            {
                InstrumentServiceProvider.AddService<IPresentation>(new XPresentation(UiType.WinForms));
            }

            _diagStats = CreateDiagServices();

            PreloadCommonEnumAttributes();

            // The copy runs in the background while startup continues. It is joined by
            // CopyMasterToMyDocumentsWaitForCompletion near the end of Construct.
            Process copyProcess = CopyMasterToMyDocuments();

            InitializeMdnsEnabledState();

            // resource manager is available now
            ISAResourceManagerFactory factory = new SAResourceManagerFactory();
            // The resource manager factory is registered before the resource loading steps that
            // follow.
            InstrumentServiceProvider.AddService(factory);

            LoadCommonResources();

            // The base resource catalog is expected next to the executing assembly.
            string baseResourceFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Agilent.SA.BaseInst.ResourceCatalog.dll");

            ISAResourceManager baseResourceManager = factory.CreateResourceManager("BaseInstrument", baseResourceFile);

            // initialize the resource manager for the base resources
            BaseResourceManager = baseResourceManager;

            LoadAppResources();

            PrepareChannels();

            ScpiInfo scpiInfo = new ScpiInfo();

            // After the override block, a port can still be -1 only on the null-server path,
            // because the other path already searched for free ports. The fallback is the process
            // configuration's value when it is above -1, else 5023; for example, a configured
            // TelnetPort of -1 gives 5023. The HiSLIP device number falls back to 0.
            if (-1 == telnetPort)
                telnetPort = processConfigMaintenance.TelnetPort > -1 ? processConfigMaintenance.TelnetPort : 5023;

            if (-1 == scpiPort)
                scpiPort = processConfigMaintenance.SocketPort > -1 ? processConfigMaintenance.SocketPort : 5025;

            if (-1 == hiSLIPDeviceNumber)
                hiSLIPDeviceNumber = processConfigMaintenance.HiSLIPDeviceNumber > -1 ? processConfigMaintenance.HiSLIPDeviceNumber : 0;

            // Ports are fixed here; TelnetPort, ScpiPort and the SCPI session all read them from
            // this object.
            scpiInfo.UpdatePorts(telnetPort, scpiPort, hiSLIPDeviceNumber);

            InstrumentServiceProvider.AddService<IScpiInfo>(scpiInfo);

            // One status system is shared by the message service and the SCPI server created
            // later.
            _scpiStatusSystem = new ScpiStatusSystem(false, false);
            CodeTimer.Timer codeTimer = new CodeTimer.Timer();
            InstrumentServiceProvider.AddService(codeTimer);
            // A failed catalog registration is only traced, and startup continues.
            try
            {
                Keysight.Ccl.Api.StatusSystem.RegisterMessageCatalog(typeof(Agilent.SA.Application.ResourceCatalog.files.Common.CommonResources));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            try
            {
                watch.Start();
                // A RequiredServicesMissingException from these checks is logged by the catch
                // below, and startup continues without the common-services announcement.
                RequiredServicesChecker.WaitUntilReady();
                if (ProductFamilyEnum.ProductFamilyVXT == prodFamily)
                {
                    string instFirmwarePath = string.Empty;
                    // The firmware path is looked up under the product family's name, with a fixed
                    // default folder when the key is absent.
                    RegHelper.TryGetKeyValue(RegistryKeys.HKLM_Common, "FirmwarePath", prodFamily.ToString(), out instFirmwarePath, @"C:\Program Files\KeySight\X-Series\MTRX\Infrastructure", false);
                    // For non-critical APO, only checking InstCommonServices
                    if (RequiredServicesChecker.EnsureInstCommonServicesRunning(30, EventLogEntryType.Error, instFirmwarePath))
                    {
                        AnnounceStartToCommonServices();
                    }
                }

                watch.Stop();

                _diagStats.AddElapsedMs(DiagRuntimeCategory.RunTimeInitializeStep1, "RequiredServicesChecker", watch.ElapsedMilliseconds);
                watch.Reset();

            }
            catch (RequiredServicesMissingException e)
            {
                MessageLogger.Instance.PublishException("EmbedxHost.Construct", e);
            }

            // Guarded by the static flag so that a second construction in the same process skips
            // this step.
            if (!_licenseComponentsStarted)
            {
                StartLicenseComponents(0);
                _licenseComponentsStarted = true;
            }

            watch.Start();
            // The message service is built on the same status system as the SCPI server.
            _msgService = new MessageService(_scpiStatusSystem);
            InstrumentServiceProvider.AddService((IMessageService)_msgService);
            watch.Stop();
            _diagStats.AddElapsedMs(DiagRuntimeCategory.RunTimeInitializeStep1, "Create MessageService", watch.ElapsedMilliseconds);
            watch.Reset();

            // find all licensed applications
            _applicationFinder = new ApplicationFinder();
            string runningDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _applicationFinder.Initialize(runningDir);

            if (_applicationFinder.InstalledApplications.Count == 0)
                throw new Exception("No licensed applications installed.");

            if (ProductFamilyEnum.ProductFamilyVXT == prodFamily)
            {
                PrepareInitSecureStorage();
            }

            // Through the setter this also reaches any form left from an earlier CreateDisplay.
            PhysicsId = physicsId;

            PhysicsRequestFactory factoryClient = null;

            // With a supplied server, the factories and status provider are registered here.
            // Otherwise PreparePhysics builds them, and the resulting factory is exposed through
            // EmbedXPhysicsRequestFactory.
            if (phyServer != null)
            {
                InstrumentServiceProvider.AddService<IPhysicsServer>(phyServer);
                factoryClient = new PhysicsRequestFactory(phyServer);
                _physFactories = new PhysicsFactories(factoryClient, "localhost");
                InstrumentServiceProvider.AddService<IPhysicsRequestFactories>(_physFactories);
                _physicsStatusProvider = new PhysicsStatusProvider(factoryClient);
                InstrumentServiceProvider.AddService<IPhysicsStatusProvider>(_physicsStatusProvider);
            }
            else
            {
                factoryClient = PreparePhysics(appArgs);
                _embedXPhysicsRequestFactory = factoryClient;
            }

            // Create XSA acquistion notifier
            _acqStatusNotifier = AcqStatusNotifier.Instance;
            InstrumentServiceProvider.AddService<IAcqStatusNotifier>(_acqStatusNotifier);

            // An id without a colon turns client-side buffering on: "sim1" enables it and "host:1"
            // disables it. A null or empty id leaves the setting as it was.
            if (!string.IsNullOrEmpty(physicsId))
            {
                AcqBufferBase.EnableClientSideBuffering = !physicsId.Contains(":");
            }

            _remoteConnInfoManager = new RemoteConnectionInfoManager();
            InstrumentServiceProvider.AddService<IRemoteConnectionInfoManager>(_remoteConnInfoManager);
            _hwStat = new HardwareStatistics();
            InstrumentServiceProvider.AddService<IHardwareStatistics>(_hwStat);

            // Preload MAIN boardscal for MTRX
            if (phyServer != null)
            {
                // Only the supplied-server path starts the alignment service here.
                StartAlignmentService(factoryClient);
            }

            // Create the application container and the system data service
            try
            {
                ApplicationContainer container = new ApplicationContainer();
                // The container starts in console mode; CreateDisplay switches it off.
                container.SetConsole(true);
                container.Initialize();
                InstrumentServiceProvider.AddService<IApplicationContainer>(container);
                _iac = container;
                // The handler ignores loads until a form exists, so attaching it now is harmless
                // for headless use.
                container.ApplicationLoadCompleted += OnApplicationLoadCompleted;
                _stateManager = InstrumentServiceProvider.GetService<IStateManager>();

                ISystemApplication systemApplication = InstrumentServiceProvider.GetService<ISystemApplication>();
                // The display stays disabled at startup; EnableDisplay turns this parameter back
                // on when a display is created or the application loads.
                IBooleanParameter displayEnable = systemApplication.DataDictionary.SafeGet<IBooleanParameter>("DisplayEnable");
                if (displayEnable != null)
                {
                    displayEnable.Value = false;
                }

                InstrumentEventNotifier eventNotifier = new InstrumentEventNotifier();
                InstrumentServiceProvider.AddService<IInstrumentEventNotifier>(eventNotifier);

                if (systemApplication != null)
                {
                    // Marks the system as embedded, and the system data service wraps the same
                    // data dictionary.
                    systemApplication.DataDictionary.SafeGet<IBooleanParameter>("IsEmbedded").Value = true;
                    _systemDataService = new DataService("SystemDataService", systemApplication.DataDictionary);
                }
                else
                {
                    _systemDataService = new DataService("SystemDataService", (IDataDictionary)null);
                }
                InstrumentServiceProvider.AddService<ISystemDataService>(_systemDataService);
                InstrumentServiceProvider.AddService<IPhysicsResourceLockProvider>(PhysicsResourceLockProvider.Instance);
            }
            catch (Exception ex)
            {
                // Any failure while building the container is asserted and rethrown, aborting
                // construction.
                AssertUtil.DebugAssert("ApplicationMainBase.Run", false, string.Empty, string.Empty, ex);
                throw;
            }

            // Create the online help QA host
            if (AppHelpProvider.HelpQAEnabled)
            {
                // The help diagnostics object is published through remoting under its interface
                // name; a failure is only logged.
                try
                {
                    HelpDiagnostics helpDiagnostics = new HelpDiagnostics();
                    InstrumentServiceProvider.AddService<IHelpDiagnostics>(helpDiagnostics);
                    RemotingServices.Marshal(helpDiagnostics, typeof(IHelpDiagnostics).ToString());
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("EmbedxHost::Construct", ex);
                }
            }

            InstrumentServiceProvider.AddService<IInstrumentEventNotifier>(new InstrumentEventNotifier());

            // Tell everyone who cares that we are an embedded host
            try
            {
                // Publishes the container through remoting under the interface's type name; a
                // failure is logged and startup continues.
                RemotingServices.Marshal((MarshalByRefObject)_iac, typeof(IApplicationContainer).ToString());
            }
            catch (Exception e)
            {
                MessageLogger.Instance.PublishException("EmbedxHost::Construct", e);
            }

            watch.Start();
            // Preload the IApplicationPreloadConfigInterface service with the service NCP needs
            ApplicationPreloadConfig preloadConfig = new ApplicationPreloadConfig();
            InstrumentServiceProvider.AddService<IApplicationPreloadConfig>(preloadConfig);
            watch.Stop();
            _diagStats.AddElapsedMs(DiagRuntimeCategory.RunTimeInitializeStep1, "Create ApplicationPreloadConfig", watch.ElapsedMilliseconds);
            watch.Reset();

            _scpiServer = new ScpiServer(_scpiStatusSystem);
            InstrumentServiceProvider.AddService<IScpiServer>(_scpiServer);
            // The session takes its ports from the scpiInfo resolved above.
            _scpiServer.InitSession(scpiInfo);

            _bebopServer = new BebopServer();
            InstrumentServiceProvider.AddService<IBebopServer>(_bebopServer);

            // This task runs while special licenses and auto-alignment start, and it is awaited
            // just before the host is marked running.
            Task prepareSysLevelArrayManagers = PrepareSystemLevelArrayManagers();

            try
            {
                _licenseHandler.InitializeSpecialLicenses();
            }
            catch (Exception ex)
            {
                AssertUtil.DebugAssert("ApplicationMainBase.Run", false, string.Empty, string.Empty, ex);
            }
            // The cast requires the registered IAlignmentService to be the concrete
            // AlignmentService.
            AlignmentService alignmentService = (AlignmentService)InstrumentServiceProvider.GetService<IAlignmentService>();
            alignmentService.StartAutoAlignSystem(null);

            // Both background jobs are joined before _isRunning is set, so IsRunning true means
            // the copy and the array managers have finished.
            CopyMasterToMyDocumentsWaitForCompletion(copyProcess);
            prepareSysLevelArrayManagers.WaitNonblockingUI();
            _isRunning = true;

            // Only ProductFamilyVXT creates and shows its display automatically; other families
            // wait for the caller to call CreateDisplay.
            if (ProductFamilyEnum.ProductFamilyVXT == prodFamily)
            {
                string saHostInfo = sa.CurrentProcessConfig.HostIdModel;
                if (slotNumber > -1)
                {
                    // For example, HostIdModel "ABC" with chassis 1 and slot 3 gives "ABC -
                    // Chassis1 - Slot3". A slot of -1 keeps the bare model text.
                    saHostInfo = String.Format("{0} - Chassis{1} - Slot{2}", saHostInfo, chassisNumber, slotNumber);
                }

                CreateDisplay(saHostInfo, disableCloseButton);

                if (_embedxMainForm != null)
                    _embedxMainForm.ShowMainForm();
            }
        }

        /// <summary>
        /// Sets a boolean parameter to true so the view can initialize itself and enable Display
        /// functions.
        /// </summary>
        private void EnableDisplay()
        {
            // Does nothing when the system application or the parameter is missing.
            ISystemApplication systemApplication = InstrumentServiceProvider.GetService<ISystemApplication>();
            if (systemApplication != null)
            {
                IBooleanParameter booleanParameter = systemApplication.DataDictionary.SafeGet<IBooleanParameter>("DisplayEnable");
                if (booleanParameter != null)
                {
                    booleanParameter.Value = true;
                }
            }
        }

        private void OnApplicationLoadCompleted(object sender, EventArgs e)
        {
            // Loads that finish before a form exists are skipped entirely, including the one-time
            // display enable below; CreateDisplay calls EnableDisplay itself to cover that case.
            if (_mainForm == null)
                return;

            // workaround bug in IF softmode.
            Agilent.SA.Application.IApplication app = _iac.CurrentApplication as Agilent.SA.Application.IApplication;
            // Skip MDA mode
            if (app != null && ProductFamilyEnum.ProductFamilyM90XA != prodFamily)
            {
                // Runs on every load, not just the first, whenever the current application
                // implements IApplication.
                app.SingleMeas();
            }

            // for the emulators, normally in the VXT this would be called in init
            if (!_applicationLoaded)
            { 
                // Guarded so that display enabling and the exit from remote mode happen once per
                // construction.
                _applicationLoaded = true;
                EnableDisplay();
                _embedxMainForm?.ExitRemoteMode();
            }
        }

        public void CreateDisplay()
        {
            // Uses an empty model text and keeps the close button enabled.
            CreateDisplay("", false);
        }

        public void CreateDisplay(string modelNumber, bool disableCloseButton)
        {
            // The form classes require an STA thread. Other callers get a message box and no form,
            // with _mainForm unchanged.
            ApartmentState stateInfo = Thread.CurrentThread.GetApartmentState();
            if (stateInfo != ApartmentState.STA)
            {
                MessageBox.Show("Call to create a display has to be made on a STA thread.", "Display Error", MessageBoxButtons.OK);
                return;
            }

            // Leaving console mode happens before the form exists.
            if(_iac != null)
                ((ApplicationContainer)_iac).SetConsole(false);

            EnableDisplay();

            //initializes the UI based on selection. WPF or non-WPF.
            if (_isWpfUI)
            {
                if (ProductFamilyEnum.ProductFamilyM90XA == prodFamily)
                {
                     // The title includes the physics id as it stands at this moment.
                     _windowTitle = "Keysight M90XA          " + _physicsId;
                }

                _mainForm = new EmbedxHostWpf(modelNumber, disableCloseButton) {
                    /* assigning the WindowTitle tag directly to pass the PhysicsId string */                    
                    WindowTitle = _windowTitle
                };
            }
            else
            {
                _mainForm = new EmbedxHostForm(modelNumber, disableCloseButton);
            }
            // The as-cast yields null for a form that does not implement IEmbedxMainForm, which
            // disables the interface-based calls.
            _embedxMainForm = _mainForm as IEmbedxMainForm;
            // Copies the stored id into the new form; from here the PhysicsId getter reads it back
            // from the form.
            PhysicsId = _physicsId;
            _isVisible = true;

            // embedded main form only
            InstrumentServiceProvider.AddService<IContainerForm>(_mainForm);

            // These handlers are removed again in OnApplicationExit.
            Application.ThreadException += UnHandledExceptionCatcher;
            Thread.GetDomain().UnhandledException += DomainUnhandledExceptionCatcher;

            if (_embedxMainForm != null)
                _embedxMainForm.MainFormClosed += Form_MainFormClosed;        
        }

        private void Form_MainFormClosed()
        {
            // The form is already gone, so Exit skips the lifecycle shutdown and wait.
            Exit(true);
        }

        public event EventHandler DisplayClosed
        {
            // Subscription changes are serialised on Padlock, the same lock used for the
            // singleton.
            add
            {
                lock (Padlock)
                {
                    _displayClosed += value;
                }
            }
            remove
            {lock (Padlock)
                {
                    _displayClosed -= value;
                }
            }
        }

        private void OnDisplayClosed()
        {
            // Raised synchronously on the thread that ran Exit, after teardown has finished.
            if (_displayClosed != null)
            {
                _displayClosed(this, new EventArgs());
            }
        }

        // ---------------------------
        // System Lifecycle
        // ---------------------------
        #region System Lifecycle

        protected override void DisposePhysicsCreator()
        {
            // The base physics-creator teardown runs only for ProductFamilyVXT.
            if(ProductFamilyEnum.ProductFamilyVXT == prodFamily)
            {
                base.DisposePhysicsCreator();
            }
        }

         /// <summary>
         /// These empty overrides replace the base teardown steps with nothing for the embedded
         /// host.
         /// </summary>
         protected override void DisposeNcpObtWithSrc()
         {
         }
         
         protected override void TurnOffInternalSource()
         {
         }
         
         protected override void TerminateAgilentLicenseManager()
         {
         }
        
         protected override void TerminateVfp()
         {
         }

        protected override void DisposeSystemApplication()
        {
            // The power-down state is saved only for a headless host; with a form present this
            // step is skipped.
            if (_mainForm == null)
            {
                IHostLifeCycle hostLifeCycle = InstrumentServiceProvider.GetService<IHostLifeCycle>();
                if (hostLifeCycle != null)
                {
                    hostLifeCycle.SavePowerDownState();
                }
            }
            base.DisposeSystemApplication();
        }

        protected override void PrepareChannels()
        {
            // Only the instrument server port is requested, not the physics server port. The
            // channel is registered and stored in SAChannel.
            xSAChannel saChannel = new xSAChannel();
            InstrumentServiceProvider.AddService<ISaChannelInfo>(saChannel);
            saChannel.InstrumentServerPortNeeded = true;
            saChannel.PhysicsServerPortNeeded = false;
            saChannel.CreateChannel();
            SAChannel = saChannel;
        }

        /// <summary>
        /// Handles cleanup  actions when the user is going to exit.
        /// </summary>
        private void ShutdownCleanup()
        {
            if (_webInstrument != null)
            {
                // Disconnects the remoted web instrument before the service registry is emptied.
                RemotingServices.Disconnect((MarshalByRefObject)_webInstrument);
            }

            // Empties the service registry and runs the registered static resets, including the
            // IdGenerator reset added at the start of Construct.
            InstrumentServiceProvider.Clear();
            StaticResetHandler.Reset();
        }

        /// <summary>
        /// Disposes all resources.
        /// </summary>
        protected override void OnApplicationExit(object sender, EventArgs e)
        {
            // The exit announcement is limited to ProductFamilyVXT, matching the start
            // announcement in Construct.
            if(ProductFamilyEnum.ProductFamilyVXT == prodFamily)
            {
                AnnounceExitToCommonServices();
            }
            // Base teardown runs while services are still registered; events are disconnected and
            // services cleared only afterwards.
            base.OnApplicationExit(sender, e);
            DisconnectEvents();
            ShutdownCleanup();

            Application.ThreadException -= UnHandledExceptionCatcher;
            Thread.GetDomain().UnhandledException -= DomainUnhandledExceptionCatcher;
        }

        public void Dispose() 
        {
            // Takes the non-form path, so the host lifecycle is asked to exit and waited on first.
            Exit();
        }

        void Exit(bool isFormClosed = false)
        {
            // The lock and the flag make the teardown body run once, even when Dispose and a form
            // close race.
            lock (_disposeLock)
            {
                if (!_disposed)
                {
                    // set this early to prevent re-entrance
                    _disposed = true;

                    //if not called from UI exit button, then
                    if (!isFormClosed)
                    {
                        // shutdown model instance and allow time to finish
                        IHostLifeCycle hostLifeCycle = InstrumentServiceProvider.GetService<IHostLifeCycle>();
                        if (hostLifeCycle != null)
                        {
                            hostLifeCycle.Exit();
                            // Waits up to 5000 ms for the lifecycle to finish before the common
                            // teardown runs.
                            hostLifeCycle.WaitForExitComplete(5000);
                        }
                    }

                    // calling Exit() will trigger client connections to close and thus the instrumentservice to release
                    Trace.WriteLine("Release called -- ");

                    // Invoke common teardown (for those functions that are not UI specific).
                    OnApplicationExit(this, EventArgs.Empty);

                    // NOTE: CAN NO LONGER PUT ANDY FUNCTION CALLS AFTER THIS POINT, AS IT WILL TRIGGER OBJECT DISPOSED EXCEPTION IN THE DESTRUCTOR (FINALIZER)

                    // make sure finalizer doesn't call Dispose() on already disposed object
                    // (seems logical since we're in Dispose() that we've already been called, but because the client connections were closed the Garbage collector was active
                    //  and releasing instances, including us).  We could leave this thread running to prevent this at the end of main, but that wasn't done before
                    //  so we don't want to mess with that aspect of termination ('good thing?' either way ..)
                    _instance = null;
                }
            }
            // Outside the lock: each Exit(true) call releases the mutex, drops the form and raises
            // DisplayClosed.
            if(isFormClosed)
            {
                SingleApplication.ReleaseSingleInstance(_mutexProcConfigName);
                _mainForm = null;

                OnDisplayClosed();
            }
        }
        #endregion

        /// <summary>
        /// Same value as ScpiPort, but -1 when IScpiInfo is not registered.
        /// </summary>
        public int SocketPort
        {
            get
            {
                IScpiInfo scpiInfo = InstrumentServiceProvider.GetService<IScpiInfo>();
                if (scpiInfo != null)
                    return scpiInfo.SocketPort;
                else
                    return -1;
            }
        }

        #region Deprecated API
        /// <summary>
        /// A null args array becomes empty because Construct reads args.Length. HiSLIP defaults to
        /// 0 here, so on the supplied-server path an explicit "0" override is added.
        /// </summary>
        public void CreateXHost(string modelName, IPhysicsServer physicsServer, string physicsId, int requestedHiSLIPDeviceNumber = 0, int requestedScpiPort = -1, int requestedTelnetPort = -1, string[] args = null)
        {
            Construct(modelName, physicsServer, physicsId, requestedScpiPort, requestedTelnetPort, requestedHiSLIPDeviceNumber, args ?? new string[0]);
        }

        public bool IsDisplayCreated
        {
            get 
            {
                // True from CreateDisplay until the form-close branch of Exit sets _mainForm to
                // null.
                if (_mainForm != null)
                    return true;
                else
                    return false;
            }
        }

        public void ShutdownXHost()
        {
            // Identical to Dispose.
            Dispose();
        }
        #endregion

        /// <summary>
        /// Returns null when there is no assembly folder, no master folder, no destination folder
        /// or nothing to update. Otherwise it returns a started, unwaited process that the caller
        /// must pass to CopyMasterToMyDocumentsWaitForCompletion.
        /// </summary>
        private static Process CopyMasterToMyDocuments()
        {
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            string assemblyFolder = Path.GetDirectoryName(assemblyLocation);
            if (String.IsNullOrEmpty(assemblyFolder))
                return null;

            string sourceLocation = Path.Combine(assemblyFolder, "My Documents Master");
            if (!Directory.Exists(sourceLocation))
                return null;

            string destinationLocation = SaveRecallHelper.GetPersonalFolder(Environment.SpecialFolderOption.None);   // Don't create destination subfolder unless needed, may interfere with Perl tests.
            if (!Directory.Exists(destinationLocation))
                return null;

            // Only do the copy if there are file differences.
            if (!CopyOfMasterRequired(sourceLocation, destinationLocation))
                return null;
            // Do the copy
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "CMD.exe";
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = false;
            startInfo.RedirectStandardError = false;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            // /c runs the command and exits, and /D skips AutoRun commands.
            string cmdArg = "/D /c";
            string quote = "\"";    // We use \" in fileName, so as to prevent spaces inside this path from splitting the parameter.
            // The XCOPY switches copy subfolders including empty ones, continue on errors, treat
            // the target as a folder, include hidden and system files, overwrite read-only files,
            // keep attributes and suppress prompts.
            string copyCmd = "XCOPY /S /E /C /I /H /R /K /Y " + quote + sourceLocation + quote + " " + quote + destinationLocation + quote;
            startInfo.Arguments = cmdArg + " " + copyCmd;

            Process process = new Process();
            process.StartInfo = startInfo;
            process.Start();
            // The priority can be set only after Start, once the process exists.
            process.PriorityClass = ProcessPriorityClass.Normal;
            return process;
        }

        private static bool CopyOfMasterRequired(string srcDir, string dstDir)
        {
            int directoriesChecked = 0;
            int filesChecked = 0;

            // The counters are threaded by reference through the recursion.
            return DirectoryNeedsCopy(new DirectoryInfo(srcDir), new DirectoryInfo(dstDir), ref directoriesChecked, ref filesChecked);
        }

        /// <summary>
        /// Returns true at the first difference found. A source folder newer than its destination,
        /// a missing subfolder, fewer destination files, a missing file or any timestamp mismatch
        /// each count. Extra destination content never forces a copy.
        /// </summary>
        private static bool DirectoryNeedsCopy(DirectoryInfo srcDirectory, DirectoryInfo dstDirectory, ref int directoriesChecked, ref int filesChecked)
        {
            if (srcDirectory == null)
                return false;

            if (dstDirectory == null)
                return true;

            directoriesChecked++;

            // A directory's write time changes when entries are added or removed, so a newer
            // source folder is taken as a change.
            if (srcDirectory.LastWriteTimeUtc > dstDirectory.LastWriteTimeUtc)
                return true;

            DirectoryInfo[] srcDirs = srcDirectory.GetDirectories();
            DirectoryInfo[] dstDirs = dstDirectory.GetDirectories();

            foreach (DirectoryInfo info in srcDirs)
            {
                string name = info.Name;

                DirectoryInfo found = null;
                foreach (DirectoryInfo d in dstDirs)
                {
                    // string.Equals here is ordinal and case-sensitive, so names differing only in
                    // case count as missing.
                    if (d.Name.Equals(name))
                    {
                        found = d;
                        break;
                    }
                }

                if (found == null)
                    return true;

                if (DirectoryNeedsCopy(info, found, ref directoriesChecked, ref filesChecked))
                    return true;
            }

            FileInfo[] srcFiles = srcDirectory.GetFiles();
            FileInfo[] dstFiles = dstDirectory.GetFiles();

            // This is a shortcut: fewer destination files means at least one source file is
            // missing.
            if (srcFiles.Length > dstFiles.Length)
                return true;

            // The map is keyed by file name and sized with room to avoid rehashing during filling.
            Dictionary<string, FileInfo> fileMap = new Dictionary<string, FileInfo>(dstFiles.Length * 2);
            foreach (FileInfo fi in dstFiles)
            {
                if (fi != null)
                    fileMap.Add(fi.Name, fi);
            }

            foreach (FileInfo info in srcFiles)
            {
                filesChecked++;

                if (!fileMap.ContainsKey(info.Name))
                    return true;

                // Any timestamp mismatch counts, older or newer. For example, a destination file
                // edited by the user gets overwritten by the copy.
                if (info.LastWriteTimeUtc != fileMap[info.Name].LastWriteTimeUtc)
                    return true;
            }

            return false;
        }

        private static void CopyMasterToMyDocumentsWaitForCompletion(Process p)
        {
            // Null means no copy was started, so there is nothing to wait for.
            if (p == null)
                return;

            // Blocks until XCOPY exits and then releases the process handle; the exit code is not
            // inspected.
            p.WaitForExit();
            p.Dispose();
        }
    }
}
