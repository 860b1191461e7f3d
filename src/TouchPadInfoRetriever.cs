/*
 * Finds touchpad devices on a Windows machine and turns them into common-format telemetry records.
 * GetTouchPadInfo enumerates one device class and filters it. Only if nothing matches does it add
 * a second class's devices to the same list and filter again. If that still finds nothing, it
 * falls back to PS/2 devices, but only when WMI reports a portable chassis. CollectData maps each
 * result with shared diagnostic metadata and returns an empty list on cancellation, no devices or
 * any exception.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using Logger = Torritix.TechHub.Sdk.Common.Utilities.Logging.Logger;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;


namespace Torritix.TechHub.Plugins;

/// <summary>
/// The primary-constructor log goes both to the DebugExProperty base and to _log, which CollectData
/// uses for error reporting.
/// </summary>
public class TouchPadInfoRetriever(IDtpLog log) : DebugExProperty(log), ITouchPadInfoRetriever
{
    private readonly IDtpLog _log = log;

    /// <summary>
    /// Chassis values that IsLaptop accepts; the ushort underlying type lets Enum.IsDefined test
    /// raw WMI ChassisTypes values directly.
    /// </summary>
    private enum ValidChassisTypes : ushort
    {
        Portable = 8,
        Laptop = 9,
        Notebook = 10,
        HandHeld = 11,
        DockingStation = 12, 
        SubNotebook = 14,
        Convertible = 31,    
    }

    /// <summary>
    /// Class GUIDs passed to DeviceEnumeration: the first is always searched, the second only when
    /// the first yields no touchpad.
    /// </summary>
    private const string HIDClassGuid = "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}";
    private const string MouseGUID = "{4d36e96f-e325-11ce-bfc1-08002be10318}";
    public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
    {
        try
        {
            // Check for cancellation before starting the operation
            cancellationToken.ThrowIfCancellationRequested();

            // Execute telemetry collection
            var detectedDevices = GetTouchPadInfo();

            // Null is GetTouchPadInfo's no-touchpad result, so it ends the same way as an empty
            // list.
            if (detectedDevices == null || detectedDevices.Count == 0)
            {
                return [];
            }

            // Transform TouchPadResult into the common data format (Common Data Model receiving)
            var mappedData = new List<CommodityDataCommonFormat>(detectedDevices.Count);

            var metadata = new TouchPadDiagnosticResult().Metadata;
            foreach (var detectedDevice in detectedDevices)
            {
                // One metadata instance is shared by every record, and Info is set on each entry
                // by GetTouchPadInfo.
                var collectedData = CommodityDataCommonFormat.GetCommonType(
                    metadata,
                    detectedDevice.Info!,
                    detectedDevice.ItemId,
                    detectedDevice.IsTestable);

                mappedData.Add(collectedData);
            }

            return mappedData;
        }
        catch (Exception ex)
        {
            // Any exception, including OperationCanceledException from the cancellation check, is
            // logged and yields an empty list instead of propagating.
            _log.Error(TouchPadDiagnostic.CollectErrorMessage)
                .Debug(ex, "CollectData");
            return [];
        }
    }

    /// <summary>
    /// Gets a list of touchpad devices from all DevInfo of classes "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}" and {4d36e96f-e325-11ce-bfc1-08002be10318}.
    /// </summary>
    public List<TouchPadInfoEx>? GetTouchPadInfo()
    {
        var allDevices = new List<DeviceInformation>();

        // allDevices is extended, not replaced, at the second-class step, so later filters also
        // see these devices.
        DeviceEnumeration.GetAllDevInfoForClassGuid(TouchPadInfoRetriever.HIDClassGuid, allDevices);

        var devices = GetTouchPadDevices(allDevices);

        // GetTouchPadDevices always returns a list, so these null-conditional checks act as plain
        // emptiness tests.
        if (devices?.Count == 0)
        {
            DeviceEnumeration.GetAllDevInfoForClassGuid(TouchPadInfoRetriever.MouseGUID, allDevices);

            devices = GetTouchPadDevices(allDevices);

            if (devices?.Count == 0)
            {
                // PS/2 devices count as touchpads only on a portable chassis; on other chassis
                // types, or without chassis data, the method returns null.
                if (IsLaptop())
                    devices = GetPS2Devices(allDevices);
                else return null;

                if (devices?.Count == 0)
                    return null;
            }
        }

        var touchPadDevices = new List<TouchPadInfoEx>(devices!.Count);

        foreach (var device in devices!)
        {
            var driverInstanceId = device.DeviceId;
            // Only the first hardware ID is used; an empty HardwareIds list makes the indexer
            // throw, which CollectData's catch turns into an empty result.
            var hardwareId = device.HardwareIds[0];
            // VEN_ is tried before VID_; e.g. "HID\VID_1234&PID_5678" yields "1234".
            var vendorId = Extract(hardwareId, "VEN_", '&') ?? Extract(hardwareId, "VID_", '&') ?? string.Empty;

            // A device is testable when it is the only match, or when its driver provider contains
            // "Microsoft" (case-sensitive). SpecifyKind relabels the driver date as UTC without
            // shifting it, because Timestamp.FromDateTime rejects non-UTC kinds.
            touchPadDevices.Add(
                new TouchPadInfoEx
                {
                    ItemId = "TouchPad_" + driverInstanceId,
                    IsTestable = devices.Count <= 1 || device.DriverProvider.Contains("Microsoft"),
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info = new TouchPadDeviceInfo
                    {
                        DeviceInstanceId = driverInstanceId, // Also added to TouchPadInfoEx
                        Name = device.Name,
                        Description = "Touchpad",
                        HardwareId = hardwareId,
                        Manufacturer = device.Manufacturer,
                        DriverVersion = device.DriverVersion,
                        DriverProvider = device.DriverProvider,
                        InfName = device.InfFile,
                        DriverDate = Timestamp.FromDateTime(System.DateTime.SpecifyKind(device.DriverDate, DateTimeKind.Utc)),
                        VendorId = vendorId,
                        Capability = { "TouchPad" }
                    },
                });
        }
        return touchPadDevices;
    }
    /// <summary>
    /// The extract method retrieves either the Vendor ID (VEN) or the Vendor Identifier (VID).
    /// </summary>
    static string? Extract(string source, string searchTerm, char delimiter)
    {
        // Returns the text between the first searchTerm and the next delimiter, or null if either
        // is missing, since IndexOf then gives -1, below start.
        var start = source.IndexOf(searchTerm);
        if (start >= 0)
        {
            start += searchTerm.Length;
            var end = source.IndexOf(delimiter, start);
            return end >= start ? source[start..end] : null;
        }

        return null;
    }
    private static List<DeviceInformation>? GetTouchPadDevices(List<DeviceInformation> devicesInfo)
    {
        // Case-insensitive substring match on Name or Description, or an exact hardware ID match,
        // over every class added so far.
        return devicesInfo.Where(o =>
                                    o.Name.Contains("touch pad", StringComparison.OrdinalIgnoreCase) ||
                                    o.Description.Contains("touch pad", StringComparison.OrdinalIgnoreCase) ||
                                    o.Name.Contains("touchpad", StringComparison.OrdinalIgnoreCase) ||
                                    o.Description.Contains("touchpad", StringComparison.OrdinalIgnoreCase) ||
                                    o.Name.Contains("tpfhid", StringComparison.OrdinalIgnoreCase) ||
                                    o.Description.Contains("tpfhid", StringComparison.OrdinalIgnoreCase) ||
                                    o.HardwareIds.Any(hw => string.Equals(hw, "HID_DEVICE_UP:000D_U:0005", StringComparison.OrdinalIgnoreCase))
                            ).ToList();
    }
    private static List<DeviceInformation>? GetPS2Devices(List<DeviceInformation> devicesInfo)
    {
        // Broad filter on "PS/2" in name or description, reached only after the touchpad filter
        // found nothing.
        return devicesInfo.Where(o =>
                                 o.Name.Contains("PS/2", StringComparison.OrdinalIgnoreCase) ||
                                 o.Description.Contains("PS/2", StringComparison.OrdinalIgnoreCase)
                        ).ToList();
    }

    private static bool IsLaptop()
    {
        // Only the first Win32_SystemEnclosure instance from root\cimv2 is inspected.
        var systemEnclosureQuery = new SmarterWmiHelper2("root\\cimv2", "Win32_SystemEnclosure").Get();

        var systemEnclosure = systemEnclosureQuery?.GetFirstOrNull();

        if (systemEnclosure != null)
        {
            var systemEnclosureValues = systemEnclosure.GetValueOrDefault("ChassisTypes", (ushort[])null!);

            if (systemEnclosureValues != null)
            {
                // True if any reported chassis type is a ValidChassisTypes member, e.g. {3} gives
                // false and {3, 10} gives true.
                return systemEnclosureValues.Any(chassis => System.Enum.IsDefined(typeof(ValidChassisTypes), chassis));
            }
        }

        return false;
    }
}
