// Stand-in for the Windows machine under the plug-in: its devices, WMI objects and session, read
// from the JSON file named by TECHHUB_MACHINE (see README.md).
using System.Text.Json;
using Stubs;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;

namespace Stubs
{
    internal class Machine
    {
        public bool RemoteSession { get; set; }
        public Dictionary<string, List<DeviceInformation>> Devices { get; set; } = [];
        public Dictionary<string, List<Dictionary<string, JsonElement>>> Wmi { get; set; } = [];
        public string TouchPadDiagConfiguration { get; set; } = string.Empty;

        /// <summary>
        /// Read anew on each call; no variable or no file is a machine with nothing on it.
        /// </summary>
        public static Machine Current =>
            Environment.GetEnvironmentVariable("TECHHUB_MACHINE") is { } path && File.Exists(path)
                ? JsonSerializer.Deserialize<Machine>(File.ReadAllText(path)) ?? new Machine()
                : new Machine();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration
{
    public class DeviceInformation
    {
        public string DeviceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string[] HardwareIds { get; set; } = [];
        public string Manufacturer { get; set; } = string.Empty;
        public string DriverVersion { get; set; } = string.Empty;
        public string DriverProvider { get; set; } = string.Empty;
        public string InfFile { get; set; } = string.Empty;
        public DateTime DriverDate { get; set; }
        public int ProblemCode { get; set; }
    }

    public static class DeviceEnumeration
    {
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> devices)
        {
            if (Machine.Current.Devices.TryGetValue(classGuid, out var found))
            {
                devices.AddRange(found);
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public class SmarterWmiHelper2
    {
        private readonly string _className;

        // The machine file has one set of classes, so the WMI namespace picks nothing.
        public SmarterWmiHelper2(string wmiNamespace, string className) => _className = className;

        public List<Dictionary<string, JsonElement>> Get() =>
            Machine.Current.Wmi.TryGetValue(_className, out var objects) ? objects : [];
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class WmiExtensions
    {
        public static T? GetFirstOrNull<T>(this IEnumerable<T> items) where T : class => items.FirstOrDefault();

        public static T GetValueOrDefault<T>(this Dictionary<string, JsonElement> wmiObject, string name, T defaultValue)
        {
            try
            {
                return wmiObject.TryGetValue(name, out var value) ? value.Deserialize<T>() ?? defaultValue : defaultValue;
            }
            catch (JsonException)
            {
                return defaultValue;
            }
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.WindowsPlatform
{
    public static class RDPHelper
    {
        public static bool IsRemoteSession(int processId) => Machine.Current.RemoteSession;
    }
}

namespace Utilities
{
    public static class WindowsNativeConstants
    {
        public const string GUID_DEVCLASS_HIDCLASS = "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}";
    }
}
