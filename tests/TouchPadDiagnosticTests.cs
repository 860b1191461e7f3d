/*
 * Tests drive the touchpad plug-in the way the host does. Each test first writes a machine
 * description as JSON to a temp file and points TECHHUB_MACHINE at it. It then creates the plug-in
 * through its [Plugin] attribute and calls it, running the [DiagnosticMethod] through reflection
 * with standard input scripted as the test window's answers. The machine is read again on every
 * access, so a test can change it between calls. The environment variable and Console.In are
 * process-wide, which is why parallel runs are disabled and Dispose clears the variable.
 */
using System.Reflection;
using System.Text.Json;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.TelemetryData;
using UIEngine;
using Xunit;

// The tests share the machine file's variable and standard input.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class TouchPadDiagnosticTests : IDisposable
{
    private const string Hid = "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}";
    private const string Mouse = "{4d36e96f-e325-11ce-bfc1-08002be10318}";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp file, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _machineFile = Path.GetTempFileName();

    public void Dispose()
    {
        // With the variable cleared, later reads of the machine give an empty one, so no test sees
        // another's devices.
        Environment.SetEnvironmentVariable("TECHHUB_MACHINE", null);
        File.Delete(_machineFile);
    }

    private class Agent : IAgent
    {
    }

    /// <summary>
    /// Keeps progress updates in the order they are reported.
    /// </summary>
    private class ProgressLog : List<ProgressUpdate>, IProgress<ProgressUpdate>
    {
        /// <summary>
        /// Runs after each update is stored, letting a test react at once; the cancellation test
        /// cancels on the first report.
        /// </summary>
        public Action? OnReport { get; init; }

        public void Report(ProgressUpdate value)
        {
            Add(value);
            OnReport?.Invoke();
        }
    }

    /// <summary>
    /// The property names must match Machine's exactly, because they are read back by
    /// System.Text.Json. An empty object yields an empty dictionary, so devices or WMI left out
    /// mean none.
    /// </summary>
    private void SetMachine(object? devices = null, object? wmi = null, string configuration = "", bool remoteSession = false)
    {
        File.WriteAllText(_machineFile, JsonSerializer.Serialize(new
        {
            RemoteSession = remoteSession,
            Devices = devices ?? new { },
            Wmi = wmi ?? new { },
            TouchPadDiagConfiguration = configuration
        }));
        Environment.SetEnvironmentVariable("TECHHUB_MACHINE", _machineFile);
    }

    /// <summary>
    /// A nonzero problemCode makes the device count as failed when the run checks device status;
    /// the defaults give a Microsoft-driven ELAN HID device.
    /// </summary>
    private static object Device(string id, string name, string provider = "Microsoft", string hardwareId = @"HID\VEN_ELAN&DEV_0001", int problemCode = 0) =>
        new { DeviceId = id, Name = name, DriverProvider = provider, HardwareIds = new[] { hardwareId }, ProblemCode = problemCode };

    /// <summary>
    /// Builds one Win32_SystemEnclosure object with a single chassis type; per the test below, 10
    /// lets a PS/2 mouse count and 3 does not.
    /// </summary>
    private static object Chassis(ushort type) => new { Win32_SystemEnclosure = new[] { new { ChassisTypes = new[] { type } } } };

    // As the host does: the plug-in is found by its [Plugin] attribute and created with an agent.
    private static BaseDiagnosticPlugin CreatePlugin()
    {
        // Single throws unless exactly one type in the plug-in assembly is marked.
        var type = typeof(TouchPadDiagnostic).Assembly.GetTypes().Single(t => t.IsDefined(typeof(PluginAttribute)));
        return (BaseDiagnosticPlugin)Activator.CreateInstance(type, new Agent())!;
    }

    private static async Task<List<DiagnosticsDatatypeItem<TouchPadDiagnosticResult>>> RunAsync(BaseDiagnosticPlugin plugin,
        List<string> itemIds, string input, ProgressLog progress, CancellationToken cancellationToken = default)
    {
        // Each status poll of ConsoleUiEngine reads one line of this input; a blank line means not
        // yet known, and the end of input reads as Fail.
        Console.SetIn(new StringReader(input));
        var method = plugin.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(m => m.IsDefined(typeof(DiagnosticMethodAttribute)));
        var arguments = new TouchPadDiagnosticArguments
        {
            AppProcessId = Environment.ProcessId,
            UiEngineInterfaceProxy = new ConsoleUiEngine(),
            DiagnosticType = TouchPadDiagnosticType.Functional
        };
        // The arguments must follow the method's parameter order: item ids, arguments, progress,
        // token.
        return await (Task<List<DiagnosticsDatatypeItem<TouchPadDiagnosticResult>>>)method.Invoke(plugin, [itemIds, arguments, progress, cancellationToken])!;
    }

    [Fact]
    public void CollectData_GivesOneRecordPerHidTouchpad_OrNone()
    {
        // Only the touchpad among the two HID devices gives a record; its item id is the device id
        // prefixed with TouchPad_.
        SetMachine(new Dictionary<string, object[]> { [Hid] = [Device(@"HID\ELAN\1", "ELAN Touchpad"), Device(@"HID\KBD\1", "HID Keyboard")] });

        var record = Assert.Single(CreatePlugin().CollectData(CancellationToken.None));

        Assert.Equal(@"TouchPad_HID\ELAN\1", record.ItemId);
        Assert.True(record.IsTestable);
        Assert.Equal(TouchPadDiagnosticInfo.Guid, record.DatatypeGuid);
        var info = TouchPadDeviceInfo.Parser.ParseJson(record.Data);
        Assert.Equal("ELAN Touchpad", info.Name);
        Assert.Equal(["TouchPad"], info.Capability);

        // The same test can switch to an empty machine because the plug-in rereads it: no devices
        // gives no records.
        SetMachine();
        Assert.Empty(CreatePlugin().CollectData(CancellationToken.None));
    }

    [Fact]
    public void CollectData_FallsBackToMouseClass_ThenToPs2OnPortableChassisOnly()
    {
        // With no HID devices, a touchpad found in the mouse class is used instead.
        SetMachine(new Dictionary<string, object[]> { [Mouse] = [Device(@"ACPI\SYN\1", "Synaptics TouchPad")] });
        Assert.Equal(@"TouchPad_ACPI\SYN\1", Assert.Single(CreatePlugin().CollectData(CancellationToken.None)).ItemId);

        var ps2Mouse = new Dictionary<string, object[]> { [Mouse] = [Device(@"ACPI\PNP0F13\1", "PS/2 Compatible Mouse")] };
        SetMachine(ps2Mouse, Chassis(10));
        Assert.Equal(@"TouchPad_ACPI\PNP0F13\1", Assert.Single(CreatePlugin().CollectData(CancellationToken.None)).ItemId);

        // The same PS/2 mouse on chassis type 3 is not taken as a touchpad.
        SetMachine(ps2Mouse, Chassis(3));
        Assert.Empty(CreatePlugin().CollectData(CancellationToken.None));
    }

    [Fact]
    public void CollectData_TestableOnlyWithMicrosoftDriverAmongSeveral_VendorFromVenOrVid()
    {
        SetMachine(new Dictionary<string, object[]>
        {
            [Hid] = [Device(@"HID\A\1", "Touch Pad A", "Microsoft", @"HID\VEN_ELAN&DEV_1"), Device(@"HID\B\1", "Touch Pad B", "Elan", @"HID\VID_04F3&PID_1")]
        });

        var records = CreatePlugin().CollectData(CancellationToken.None);

        // Of the two touchpads, only the one with a Microsoft driver is testable. The vendor is
        // read from VEN_ELAN in one hardware id and from VID_04F3 in the other.
        Assert.Equal([true, false], records.Select(r => r.IsTestable));
        Assert.Equal(["ELAN", "04F3"], records.Select(r => TouchPadDeviceInfo.Parser.ParseJson(r.Data).VendorId));
    }

    [Fact]
    public void GetItemIds_TakesTheSecondFieldOfEachConfigurationLine()
    {
        // The line broken has no second field, and ,, has an empty one; both are skipped, as is
        // the empty line after the final newline.
        SetMachine(configuration: "ELAN Touchpad,HID\\ELAN\\1,I2C\nbroken\n,,\nSynaptics,HID\\SYN\\2\n");

        Assert.Equal([@"TouchPad_HID\ELAN\1", @"TouchPad_HID\SYN\2"], CreatePlugin().GetItemIds(TouchPadDiagnosticInfo.Guid));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void IsCommodityDiagnosticsSupported_IsFalseInARemoteSession(bool remoteSession, bool supported)
    {
        SetMachine(remoteSession: remoteSession);

        Assert.Equal(supported, CreatePlugin().IsCommodityDiagnosticsSupported(Environment.ProcessId));
    }

    [Theory]
    [InlineData("\npass\n", "Pass", true)]
    [InlineData("Fail\n", "Fail", false)]
    public async Task Run_TestsEachTouchpadAndTakesTheResultFromTheWindowStatus(string input, string resultString, bool result)
    {
        SetMachine(new Dictionary<string, object[]> { [Hid] = [Device(@"HID\ELAN\1", "ELAN Touchpad")] }, configuration: "ELAN Touchpad,HID\\ELAN\\1,I2C");
        var plugin = CreatePlugin();
        var progress = new ProgressLog();

        var results = await RunAsync(plugin, plugin.GetItemIds(TouchPadDiagnosticInfo.Guid), input, progress);

        var item = Assert.Single(results);
        Assert.Equal(@"TouchPad_HID\ELAN\1", item.Version);
        Assert.Equal((resultString, result), (item.Value.OverallResult.ResultString, item.Value.OverallResult.Result));
        // Progress runs 0, then 10 to 100 from the engine in ten steps, then a final 100 that
        // completes the run. The first update, at 0, is reported as Skipped.
        Assert.Equal(ResultType.Skipped, progress[0].Result);
        Assert.Equal([0f, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 100], progress.Select(p => p.Progress));
        Assert.True(progress[^1].IsDiagnosticCompleted);
        Assert.Equal(100, progress[^1].OverallProgress);
        Assert.Equal(Enum.Parse<ResultType>(resultString), progress[^1].Result);
    }

    [Fact]
    public async Task Run_ReportsMissingAndFailedDevicesWithoutTestingThem()
    {
        SetMachine(new Dictionary<string, object[]> { [Hid] = [Device(@"HID\BAD\1", "Touchpad", problemCode: 10)] });
        var progress = new ProgressLog();

        // With two items, each one's overall progress is its share: the first (missing, Skipped)
        // reaches 50 and the second (problem code 10, Fail) reaches 100. Neither is tested, so no
        // results come back.
        var results = await RunAsync(CreatePlugin(), ["TouchPad_MISSING", @"TouchPad_HID\BAD\1"], "Pass\n", progress);

        Assert.Empty(results);
        Assert.Equal([("TouchPad_MISSING", ResultType.Skipped, 50), (@"TouchPad_HID\BAD\1", ResultType.Fail, 100)],
            progress.Select(p => (p.DeviceId, p.Result, p.OverallProgress)));
        Assert.All(progress, p => Assert.True(p.IsDiagnosticCompleted));
    }

    [Fact]
    public async Task Run_FailsAnItemIdThatGetItemIdsDidNotReturn()
    {
        SetMachine(new Dictionary<string, object[]> { [Hid] = [Device(@"HID\A\1", "Touchpad A"), Device(@"HID\B\1", "Touchpad B")] },
            configuration: "Touchpad A,HID\\A\\1,I2C");
        var plugin = CreatePlugin();
        // B is on the machine but not in the configuration, so GetItemIds returns only A; running
        // B anyway yields a single Fail result.
        plugin.GetItemIds(TouchPadDiagnosticInfo.Guid);

        var result = Assert.Single(await RunAsync(plugin, [@"TouchPad_HID\B\1"], "Pass\n", new ProgressLog()));

        Assert.Equal(("Fail", false), (result.Value.OverallResult.ResultString, result.Value.OverallResult.Result));
    }

    [Fact]
    public async Task Run_CancellationStopsTheEngine()
    {
        SetMachine(new Dictionary<string, object[]> { [Hid] = [Device(@"HID\ELAN\1", "ELAN Touchpad")] }, configuration: "ELAN Touchpad,HID\\ELAN\\1,I2C");
        var plugin = CreatePlugin();
        using var cancellation = new CancellationTokenSource();
        // Cancelling on the first report sets the token just after the start update, before the
        // engine takes any step.
        var progress = new ProgressLog { OnReport = cancellation.Cancel };

        await RunAsync(plugin, plugin.GetItemIds(TouchPadDiagnosticInfo.Guid), "Pass\n", progress, cancellation.Token);

        // Only the start and the end are reported: the engine ran no step once its flag was set.
        Assert.Equal([0f, 100], progress.Select(p => p.Progress));
    }
}
