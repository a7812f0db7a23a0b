// Stand-ins for the instrument framework's services, interfaces and physics (a device), which can't be had here.
// They only let the host's code compile and run: no instrument behaviour.
using System;
using System.Collections.Generic;
using Agilent.SA.ScpiServer;
using Agilent.SA.SystemApplication;
using Agilent.SA.SystemInternal;
using Keysight.Ccl.Api.UI.Scpi;
using Keysight.SA.Data;

namespace Agilent.Physics
{
    public interface IPhysicsServer
    {
    }

    /// <summary>A plain physics server for the caller to hand in: the device itself is not rebuilt.</summary>
    public class PhysicsServer : IPhysicsServer
    {
    }

    public class PhysicsRequestFactory
    {
        public PhysicsRequestFactory(IPhysicsServer server)
        {
        }
    }
}

namespace Agilent.SA.BaseInterfaces
{
    public interface ISAResourceManager
    {
    }

    public interface ISAResourceManagerFactory
    {
        ISAResourceManager CreateResourceManager(string name, string file);
    }

    public class SAResourceManagerFactory : ISAResourceManagerFactory
    {
        class ResourceManager : ISAResourceManager
        {
        }

        public ISAResourceManager CreateResourceManager(string name, string file)
        {
            return new ResourceManager();
        }
    }
}

namespace Agilent.SA.BebopService
{
    public interface IBebopServer
    {
    }

    public class BebopServer : IBebopServer
    {
    }
}

namespace Agilent.SA.ScpiServer
{
    public class ScpiStatusSystem
    {
        public ScpiStatusSystem(bool a, bool b)
        {
        }
    }

    public interface IScpiServer
    {
        void InitSession(ScpiInfo info);
    }

    public class ScpiServer : IScpiServer
    {
        public ScpiServer(ScpiStatusSystem statusSystem)
        {
        }

        public void InitSession(ScpiInfo info)
        {
        }
    }
}

namespace Keysight.Ccl.Api.UI.Scpi
{
    public interface IScpiInfo
    {
        int TelnetPort { get; }
        int SocketPort { get; }
        int HiSlipDeviceNumber { get; }
    }

    public class ScpiInfo : IScpiInfo
    {
        public int TelnetPort { get; private set; } = -1;
        public int SocketPort { get; private set; } = -1;
        public int HiSlipDeviceNumber { get; private set; } = -1;

        public void UpdatePorts(int telnetPort, int socketPort, int hiSlipDeviceNumber)
        {
            TelnetPort = telnetPort;
            SocketPort = socketPort;
            HiSlipDeviceNumber = hiSlipDeviceNumber;
        }
    }
}

namespace Keysight.Ccl.Api
{
    public static class StatusSystem
    {
        public static void RegisterMessageCatalog(Type catalog)
        {
        }
    }
}

namespace Agilent.SA.Application
{
    public interface IApplication
    {
        void SingleMeas();
    }
}

namespace Agilent.SA.Application.ResourceCatalog.files.Common
{
    public class CommonResources
    {
    }
}

namespace Keysight.SA.Data
{
    public interface IBooleanParameter
    {
        bool Value { get; set; }
    }

    public interface IDataDictionary
    {
        T SafeGet<T>(string name) where T : class;
    }

    public class BooleanParameter : IBooleanParameter
    {
        public bool Value { get; set; }
    }

    public class DataDictionary : Dictionary<string, object>, IDataDictionary
    {
        public T SafeGet<T>(string name) where T : class
        {
            return TryGetValue(name, out object value) ? value as T : null;
        }
    }

    public interface ISystemDataService
    {
    }

    public class DataService : ISystemDataService
    {
        public DataService(string name, IDataDictionary dictionary)
        {
        }
    }
}

namespace Agilent.SA.SystemApplication
{
    public interface ISystemApplication
    {
        IDataDictionary DataDictionary { get; }
    }

    public class SystemApplication : ISystemApplication
    {
        public IDataDictionary DataDictionary { get; } = new DataDictionary
        {
            { "DisplayEnable", new BooleanParameter() },
            { "IsEmbedded", new BooleanParameter() }
        };
    }

    public interface IHostLifeCycle
    {
        void SavePowerDownState();
        void Exit();
        bool WaitForExitComplete(int milliseconds);
    }
}

namespace Agilent.SA.InstInterfaces
{
    public interface IPhysicsRequestFactories { }
    public interface IPhysicsStatusProvider { }
    public interface IAcqStatusNotifier { }
    public interface IRemoteConnectionInfoManager { }
    public interface IHardwareStatistics { }
    public interface IAlignmentService { }
    public interface IPhysicsResourceLockProvider { }
    public interface IInstrumentEventNotifier { }
}

namespace Agilent.SA.IAC
{
    public interface IStateManager
    {
    }

    public interface IApplicationContainer
    {
        object CurrentApplication { get; }
    }

    public class ApplicationContainer : MarshalByRefObject, IApplicationContainer
    {
        public object CurrentApplication => null;

        public event EventHandler ApplicationLoadCompleted;

        public void SetConsole(bool console)
        {
        }

        public void Initialize()
        {
            InstrumentServiceProvider.AddService<ISystemApplication>(new SystemApplication.SystemApplication());
        }
    }

    /// <summary>Finds the licensed applications. The licence stand-in refuses every licence, so none is ever found.</summary>
    public class ApplicationFinder
    {
        public List<string> InstalledApplications { get; } = new List<string>();

        public void Initialize(string directory)
        {
        }
    }

    public interface IApplicationPreloadConfig
    {
    }

    public class ApplicationPreloadConfig : IApplicationPreloadConfig
    {
    }
}

namespace Agilent.SA.IACUI
{
    public interface IContainerForm
    {
    }

    public static class AppHelpProvider
    {
        public static bool HelpQAEnabled { get; set; }
    }

    public interface IHelpDiagnostics
    {
    }

    public class HelpDiagnostics : MarshalByRefObject, IHelpDiagnostics
    {
    }
}

namespace Agilent.SA.MAC
{
    using Agilent.Physics;
    using Agilent.SA.InstInterfaces;

    public class PhysicsFactories : IPhysicsRequestFactories
    {
        public PhysicsFactories(PhysicsRequestFactory factory, string host)
        {
        }
    }

    public class PhysicsStatusProvider : IPhysicsStatusProvider
    {
        public PhysicsStatusProvider(PhysicsRequestFactory factory)
        {
        }
    }

    public class AcqStatusNotifier : IAcqStatusNotifier
    {
        public static AcqStatusNotifier Instance { get; } = new AcqStatusNotifier();
    }

    public static class AcqBufferBase
    {
        public static bool EnableClientSideBuffering { get; set; } = true;
    }

    public class AlignmentService : IAlignmentService
    {
        public void StartAutoAlignSystem(object state)
        {
        }
    }

    public class HardwareStatistics : IHardwareStatistics
    {
    }

    public class PhysicsResourceLockProvider : IPhysicsResourceLockProvider
    {
        public static PhysicsResourceLockProvider Instance { get; } = new PhysicsResourceLockProvider();
    }

    public class InstrumentEventNotifier : IInstrumentEventNotifier
    {
    }
}

namespace Agilent.SA.MessageService
{
    public interface IMessageService
    {
    }

    public class MessageService : IMessageService
    {
        public MessageService(ScpiStatusSystem statusSystem)
        {
        }
    }
}

namespace Agilent.SA.Web
{
    public class RemoteConnectionInfoManager : Agilent.SA.InstInterfaces.IRemoteConnectionInfoManager
    {
    }
}

namespace Xsa.Presentation.Host
{
    public enum UiType
    {
        WinForms,
        Wpf
    }

    public interface IPresentation
    {
        UiType UiType { get; }
    }

    public class XPresentation : IPresentation
    {
        public XPresentation(UiType uiType)
        {
            UiType = uiType;
        }

        public UiType UiType { get; }
    }

    /// <summary>Plain stand-in for the WPF main window: WPF doesn't run here.</summary>
    public class EmbedxHostWpf : Agilent.SA.IACUI.IContainerForm
    {
        public EmbedxHostWpf(string modelNumber, bool disableCloseButton)
        {
        }

        public string WindowTitle { get; set; }
    }
}
