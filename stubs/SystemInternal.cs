// Stand-in for the instrument framework's service registry and system base
// (Agilent.SA.SystemInternal, Agilent.Sa.SystemBase, Agilent.Sa.SystemBase.Misc), which can't be had here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Agilent.SA.Utils;

namespace Agilent.SA.SystemInternal
{
    public static class InstrumentServiceProvider
    {
        static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public static void AddService<T>(T service)
        {
            lock (Services)
                Services[typeof(T)] = service;
        }

        public static T GetService<T>()
        {
            lock (Services)
                return Services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);
        }

        public static void Clear()
        {
            lock (Services)
                Services.Clear();
        }
    }

    public static class IdGenerator
    {
        public static void Reset()
        {
        }
    }

    public static class RequiredServicesChecker
    {
        public static void WaitUntilReady()
        {
        }

        public static bool EnsureInstCommonServicesRunning(int timeoutSeconds, EventLogEntryType severity, string firmwarePath)
        {
            return true;
        }
    }

    public class RequiredServicesMissingException : Exception
    {
    }

    public enum DiagRuntimeCategory
    {
        RunTimeInitializeStep1
    }

    public class DiagServices
    {
        public void AddElapsedMs(DiagRuntimeCategory category, string step, long milliseconds)
        {
        }
    }
}

namespace Agilent.Sa.SystemBase
{
    public enum ProductFamilyEnum
    {
        ProductFamilyUnknown,
        ProductFamilyM90XA,
        ProductFamilyVXT
    }

    public static class ProductNames
    {
        public static string GetModelNumberFromModelName(string modelName, Action<string> onError)
        {
            if (string.IsNullOrEmpty(modelName))
                onError("No model name");
            return modelName ?? "";
        }

        public static ProductFamilyEnum GetProductFamilyFromModelNumber(string modelNumber, Action<string> onError)
        {
            switch (modelNumber)
            {
                case "M90XA": return ProductFamilyEnum.ProductFamilyM90XA;
                case "VXT": return ProductFamilyEnum.ProductFamilyVXT;
            }
            onError("Unknown model number " + modelNumber);
            return ProductFamilyEnum.ProductFamilyUnknown;
        }
    }

    public static class PathManager
    {
        public static bool IsLoaded { get; private set; }
        public static string StartupPath { get; private set; }
        public static string RunningDirPath { get; private set; }

        public static void CreateInstance(string startupPath, string runningDirPath, bool embedded)
        {
            StartupPath = startupPath;
            RunningDirPath = runningDirPath;
            IsLoaded = true;
        }
    }
}

namespace Agilent.Sa.SystemBase.Misc
{
    public static class RegAndConfigHelper
    {
        public static void OnProductNameValueAccessError(string message)
        {
            MessageLogger.Instance.Publish(message, EventLogEntryType.Warning);
        }
    }
}
