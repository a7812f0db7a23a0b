// Stand-in for the instrument framework's utilities (Agilent.SA.Utils), which can't be had here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Agilent.SA.Utils
{
    public static class RegistryKeys
    {
        public const string HKLM_Common = @"SOFTWARE\EmbedX\Common";
    }

    public static class RegHelper
    {
        public static bool TryGetKeyValue(string key, string valueName, out string value)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
            {
                value = regKey?.GetValue(valueName)?.ToString();
            }
            bool found = value != null;
            value = value ?? "";
            return found;
        }

        public static bool TryGetKeyValue(string key, string valueName, string subKey, out string value, string fallback, bool logMissing)
        {
            bool found = TryGetKeyValue(key + "\\" + subKey, valueName, out value);
            if (!found)
                value = fallback;
            return found;
        }
    }

    public static class PortUtil
    {
        public static int GetNextAvailablePort(int from)
        {
            HashSet<int> held = new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port));
            int port = from;
            while (held.Contains(port))
                port++;
            return port;
        }
    }

    /// <summary>One instance per name: Mono's named Mutex is per process, so the hold is a file in the
    /// temp folder that names the holder's process id.</summary>
    public static class SingleApplication
    {
        public static string CreateMutexName(string exeName, string configName)
        {
            return exeName + "_" + configName;
        }

        public static string GetProcConfigDisplayName(string exeName, string configName)
        {
            return Path.GetFileNameWithoutExtension(exeName) + " (" + configName + ")";
        }

        static string HoldFile(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return Path.Combine(Path.GetTempPath(), name + ".instance");
        }

        static bool IsAlive(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static bool IsAlreadyRunning(string name, bool takeIfFree, bool allUsers)
        {
            string file = HoldFile(name);
            if (File.Exists(file) && int.TryParse(File.ReadAllText(file), out int holder) && IsAlive(holder))
                return true;
            if (takeIfFree)
                File.WriteAllText(file, Process.GetCurrentProcess().Id.ToString());
            return false;
        }

        public static void ReleaseSingleInstance(string name)
        {
            string file = HoldFile(name);
            if (File.Exists(file) && File.ReadAllText(file) == Process.GetCurrentProcess().Id.ToString())
                File.Delete(file);
        }
    }

    public class MessageLogger
    {
        public static MessageLogger Instance { get; } = new MessageLogger();

        public void Publish(string message, EventLogEntryType type)
        {
            Trace.WriteLine(type + ": " + message);
        }

        public void PublishException(string source, Exception e)
        {
            Publish(source + ": " + e, EventLogEntryType.Error);
        }
    }

    public static class StaticResetHandler
    {
        static readonly List<Action> Actions = new List<Action>();

        public static void Register(Type type, Action reset)
        {
            lock (Actions)
                Actions.Add(reset);
        }

        public static void Reset()
        {
            Action[] actions;
            lock (Actions)
            {
                actions = Actions.ToArray();
                Actions.Clear();
            }
            foreach (Action reset in actions)
                reset();
        }
    }

    public static class AssertUtil
    {
        public static void DebugAssert(string source, bool condition, string message, string detail, Exception e)
        {
        }
    }

    public static class CodeTimer
    {
        public class Timer
        {
        }
    }

    public static class SaveRecallHelper
    {
        public static string GetPersonalFolder(Environment.SpecialFolderOption option)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, option);
        }
    }

    public static class TaskUtil
    {
        public static void WaitNonblockingUI(this Task task)
        {
            task.Wait();
        }
    }
}
