// Stand-in for the instrument framework's application base (Agilent.SA.AppCommon), which can't be had here.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Agilent.Physics;
using Agilent.SA.BaseInterfaces;
using Agilent.SA.BebopService;
using Agilent.SA.IAC;
using Agilent.SA.IACUI;
using Agilent.SA.InstInterfaces;
using Agilent.SA.MAC;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using Agilent.SA.xSA;
using Keysight.SA.Data;
using Xsa.InstConfiguration;

namespace Agilent.SA.AppCommon
{
    /// <summary>"/Name:Value" arguments; the overrides win.</summary>
    public class Arguments
    {
        readonly StringDictionary _values = new StringDictionary();

        public Arguments(string[] args, StringDictionary overrides)
        {
            foreach (string arg in args)
            {
                int colon = arg.IndexOf(':');
                if (arg.StartsWith("/") && colon > 1)
                    _values[arg.Substring(1, colon - 1)] = arg.Substring(colon + 1);
            }
            if (overrides != null)
                foreach (string name in overrides.Keys)
                    _values[name] = overrides[name];
        }

        public string this[string name] => _values[name];
    }

    public class LicenseHandler
    {
        public void InitializeSpecialLicenses()
        {
        }
    }

    public abstract class MainBase
    {
        protected IContainerForm _mainForm;
        protected IApplicationContainer _iac;
        protected IStateManager _stateManager;
        protected DiagServices _diagStats;
        protected Agilent.SA.ScpiServer.ScpiStatusSystem _scpiStatusSystem;
        protected Agilent.SA.MessageService.IMessageService _msgService;
        protected ApplicationFinder _applicationFinder;
        protected IPhysicsRequestFactories _physFactories;
        protected IPhysicsStatusProvider _physicsStatusProvider;
        protected IAcqStatusNotifier _acqStatusNotifier;
        protected IRemoteConnectionInfoManager _remoteConnInfoManager;
        protected IHardwareStatistics _hwStat;
        protected ISystemDataService _systemDataService;
        protected Agilent.SA.ScpiServer.IScpiServer _scpiServer;
        protected IBebopServer _bebopServer;
        protected LicenseHandler _licenseHandler;
        protected object _webInstrument;

        protected ISAResourceManager BaseResourceManager { get; set; }
        protected ISaChannelInfo SAChannel { get; set; }

        /// <summary>Creates the configuration when absent and makes current the process that the
        /// Process argument names, adding it with unset ports when no installed module has that name.</summary>
        protected void LoadXSAConfiguration(Arguments args, string model, bool usesSerialNumber, bool saveModelConfig)
        {
            if (InstrumentServiceProvider.GetService<IxSAConfiguration>() == null)
                xSAConfiguration.CreateInstance(model, null, usesSerialNumber);
            string process = args["Process"];
            if (string.IsNullOrEmpty(process))
                return;
            var configs = xSAConfiguration.MaintenanceInstance.Configs;
            if (!configs.ContainsKey(process))
                configs[process] = new ProcessConfig(process);
            xSAConfiguration.MaintenanceInstance.SetCurrentProcessConfig(process);
        }

        protected virtual void OnApplicationExit(object sender, EventArgs e)
        {
            DisposePhysicsCreator();
            DisposeNcpObtWithSrc();
            TurnOffInternalSource();
            TerminateAgilentLicenseManager();
            TerminateVfp();
            DisposeSystemApplication();
        }

        protected virtual void DisposePhysicsCreator() { }
        protected virtual void DisposeNcpObtWithSrc() { }
        protected virtual void TurnOffInternalSource() { }
        protected virtual void TerminateAgilentLicenseManager() { }
        protected virtual void TerminateVfp() { }
        protected virtual void DisposeSystemApplication() { }
        protected virtual void PrepareChannels() { }

        protected void WaitForDebugAttach(Arguments args) { }
        protected DiagServices CreateDiagServices() => new DiagServices();
        protected void PreloadCommonEnumAttributes() { }
        protected void InitializeMdnsEnabledState() { }
        protected void LoadCommonResources() { }
        protected void LoadAppResources() { }
        protected void AnnounceStartToCommonServices() { }
        protected void AnnounceExitToCommonServices() { }
        protected void StartLicenseComponents(int timeout) => _licenseHandler = new LicenseHandler();
        protected void PrepareInitSecureStorage() { }
        protected void DisconnectEvents() { }
        protected Task PrepareSystemLevelArrayManagers() => Task.CompletedTask;

        protected PhysicsRequestFactory PreparePhysics(Arguments args)
        {
            PhysicsRequestFactory factory = new PhysicsRequestFactory(null);
            StartAlignmentService(factory);
            return factory;
        }

        protected void StartAlignmentService(PhysicsRequestFactory factory)
        {
            InstrumentServiceProvider.AddService<IAlignmentService>(new AlignmentService());
        }

        protected void UnHandledExceptionCatcher(object sender, ThreadExceptionEventArgs e)
        {
            MessageLogger.Instance.PublishException("UnHandledExceptionCatcher", e.Exception);
        }

        protected void DomainUnhandledExceptionCatcher(object sender, UnhandledExceptionEventArgs e)
        {
            MessageLogger.Instance.Publish("DomainUnhandledExceptionCatcher: " + e.ExceptionObject, EventLogEntryType.Error);
        }
    }
}
