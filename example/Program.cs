// Does the diagnostics agent's part: loads the plug-in, then collects, lists, checks and runs it.
using System.Reflection;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.TelemetryData;
using UIEngine;

// Loads the TouchPadDiagnostic assembly and creates its one [Plugin] type through reflection,
// handing it an agent. It then uses that single instance in a fixed order: the support check,
// telemetry collection, item ids, and finally the [DiagnosticMethod] run, whose results are
// printed. Each step prints to the console. The cancellation token set by Ctrl+C is shared by the
// collection and the run. Single throws unless exactly one type in the assembly carries
// PluginAttribute.
var pluginType = Assembly.Load("TouchPadDiagnostic").GetTypes().Single(t => t.IsDefined(typeof(PluginAttribute)));
var attribute = pluginType.GetCustomAttribute<PluginAttribute>()!;
Console.WriteLine($"{attribute.Name} {attribute.Version}: {attribute.Description}");
// CreateInstance picks the constructor that accepts the ExampleAgent argument, so the plug-in type
// needs a public constructor taking an IAgent, or this throws.
var plugin = (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new ExampleAgent())!;

if (!plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId))
{
    Console.WriteLine("The touchpad diagnostic is not supported here.");
    return;
}

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel keeps the process alive after Ctrl+C, so the run can see the token, stop and
    // still print its results.
    e.Cancel = true;
    cancellation.Cancel();
};

foreach (var record in plugin.CollectData(cancellation.Token))
{
    Console.WriteLine($"Telemetry {record.ItemId} (testable: {record.IsTestable}): {record.Data}");
}

var itemIds = plugin.GetItemIds(TouchPadDiagnosticInfo.Guid);
Console.WriteLine($"Item ids: {string.Join(", ", itemIds)}");

// The diagnostic method may be non-public, hence NonPublic; Single throws unless exactly one
// instance method is marked.
var run = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Single(m => m.IsDefined(typeof(DiagnosticMethodAttribute)));
var arguments = new TouchPadDiagnosticArguments
{
    AppProcessId = Environment.ProcessId,
    UiEngineInterfaceProxy = new ConsoleUiEngine(),
    DiagnosticType = TouchPadDiagnosticType.Functional
};
// The arguments must follow the method's parameter order: item ids, arguments, progress, token.
// Item ids given on the command line replace the plug-in's own. The cast throws if the method
// returns any other Task type.
var results = await (Task<List<DiagnosticsDatatypeItem<TouchPadDiagnosticResult>>>)run.Invoke(plugin,
    [args.Length > 0 ? args.ToList() : itemIds, arguments, new ConsoleProgress(), cancellation.Token])!;

foreach (var result in results)
{
    // Per the tests, Version carries the item id that was run.
    Console.WriteLine($"Result {result.Version}: {result.Value.OverallResult.ResultString} ({result.Value.OverallResult.Result})");
}

class ExampleAgent : IAgent
{
}

/// <summary>
/// Prints each progress update as it is reported, on the reporting thread.
/// </summary>
class ConsoleProgress : IProgress<ProgressUpdate>
{
    public void Report(ProgressUpdate value) => Console.WriteLine($"Progress {value}");
}
