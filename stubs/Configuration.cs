// Stand-in for the instrument framework's configuration of installed modules
// (Agilent.SA.xSA, Xsa.InstConfiguration, Keysight.SA.InstConfInterfaces), which can't be had here.
// The installed modules are read from InstalledModules.txt beside this assembly.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.SA.SystemInternal;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;

namespace Keysight.SA.InstConfInterfaces
{
    public enum HWStatusEnum
    {
        HWnoConfig,
        HWconfigured
    }

    public interface IProcessConfigMaintenance
    {
        HWStatusEnum HWStatus { get; }
        int ChassisNumber { get; }
        int SlotNumber { get; }
        string ConfigurationName { get; }
        int TelnetPort { get; }
        int SocketPort { get; }
        int HiSLIPDeviceNumber { get; }
    }

    public interface IxSAConfigMaintenance
    {
        IDictionary<string, ProcessConfig> Configs { get; }
        void SetCurrentProcessConfig(string name);
        bool UsesSerialNumber { get; set; }
        ProcessConfig CurrentProcessConfig { get; }
        IProcessConfigMaintenance GetMaintenanceInterface(ProcessConfig config);
    }
}

namespace Xsa.InstConfiguration
{
    public interface IxSAConfiguration
    {
        string CurrentProcessConfigName { get; }
    }

    public class ProcessConfig : IProcessConfigMaintenance
    {
        public ProcessConfig(string name)
        {
            ConfigurationName = name;
        }

        public HWStatusEnum HWStatus { get; set; } = HWStatusEnum.HWnoConfig;
        public int ChassisNumber { get; set; } = -1;
        public int SlotNumber { get; set; } = -1;
        public string ConfigurationName { get; }
        public string HostIdModel { get; set; } = "";
        public int TelnetPort { get; set; } = -1;
        public int SocketPort { get; set; } = -1;
        public int HiSLIPDeviceNumber { get; set; } = -1;
    }
}

namespace Agilent.SA.xSA
{
    public class xSAConfiguration : IxSAConfiguration, IxSAConfigMaintenance
    {
        public const string ModulesFile = "InstalledModules.txt";

        xSAConfiguration(string modelName, bool usesSerialNumber)
        {
            UsesSerialNumber = usesSerialNumber;
            string file = Path.Combine(Path.GetDirectoryName(typeof(xSAConfiguration).Assembly.Location), ModulesFile);
            foreach (string line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                string[] f = line.Split(',').Select(s => s.Trim()).ToArray();
                Configs[f[0]] = new ProcessConfig(f[0])
                {
                    HWStatus = HWStatusEnum.HWconfigured,
                    ChassisNumber = int.Parse(f[1]),
                    SlotNumber = int.Parse(f[2]),
                    HostIdModel = f[3],
                    TelnetPort = int.Parse(f[4]),
                    SocketPort = int.Parse(f[5]),
                    HiSLIPDeviceNumber = int.Parse(f[6])
                };
            }
            CurrentProcessConfig = Configs.Values.FirstOrDefault() ?? new ProcessConfig(modelName);
        }

        public static IxSAConfiguration Instance => InstrumentServiceProvider.GetService<IxSAConfiguration>();

        public static IxSAConfigMaintenance MaintenanceInstance => (IxSAConfigMaintenance)Instance;

        public static xSAConfiguration CreateInstance(string modelName, object owner, bool usesSerialNumber)
        {
            xSAConfiguration config = new xSAConfiguration(modelName, usesSerialNumber);
            InstrumentServiceProvider.AddService<IxSAConfiguration>(config);
            return config;
        }

        public IDictionary<string, ProcessConfig> Configs { get; } = new Dictionary<string, ProcessConfig>();

        public bool UsesSerialNumber { get; set; }

        public ProcessConfig CurrentProcessConfig { get; private set; }

        public string CurrentProcessConfigName => CurrentProcessConfig.ConfigurationName;

        public void SetCurrentProcessConfig(string name)
        {
            CurrentProcessConfig = Configs[name];
        }

        public IProcessConfigMaintenance GetMaintenanceInterface(ProcessConfig config)
        {
            return config;
        }
    }

    public interface ISaChannelInfo
    {
    }

    public class xSAChannel : ISaChannelInfo
    {
        public bool InstrumentServerPortNeeded { get; set; }
        public bool PhysicsServerPortNeeded { get; set; }

        public void CreateChannel()
        {
        }
    }
}
