/*
 * Runs touchpad functional tests as a diagnostic plugin. GetItemIds builds a map from
 * "TouchPad_"-prefixed ids to the wrapper's own ids. RunTouchPadDiagAsync checks each requested
 * device's status and sends a progress update for devices that are not detected or whose driver
 * failed. It runs RunTestAsync for the rest. RunTestAsync shows the test UI through the proxy when
 * one is supplied, runs the wrapper test and reports progress and the result. Mapping ids needs
 * GetItemIds to have run first, and CollectData is handed to the retriever.
 */
using Torritix.TechHub.DiagnosticResults;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utilities;


namespace Torritix.TechHub.Plugins
{
    [Plugin(Id,
        Name,
        Version = Version,
        Description = Description)]
    public class TouchPadDiagnostic : BaseDiagnosticPlugin
    {
        /// <summary>
        /// Logged when a test run throws in RunTestAsync.
        /// </summary>
        internal const string ErrorMessage = "Failure during TouchPad diagnostics";
        internal const string CollectErrorMessage = "Failure executing the TouchPad Telemetry Data Collection.";

        const string Id = "{fcdee1a1-ebfd-4798-a79a-34df0ba1e59a}";
        const string Name = "TouchPad Diagnostics Plugin";
        const string LogId = "TchPadDi";
        const string Version = "1.0.0.0";
        const string Description = "Run TouchPad diagnostic test";

        /// <summary>
        /// Created in the constructor and used only by CollectData.
        /// </summary>
        private ITouchPadInfoRetriever _retriever;
        private IDiagWrapperHelper _touchPadDiagWrapper;
        /// <summary>
        /// Replaced by each GetItemIds call. The wrapper is queried when Value is first read, not
        /// when the Lazy is created.
        /// </summary>
        private Lazy<Dictionary<string, string>> _itemIdMap;

        /// <summary>
        /// Taken from the arguments on each RunTouchPadDiagAsync call and read later by
        /// RunTestAsync.
        /// </summary>
        private UIEngine.uiEngineServerInterfaces UiEngineInterfaceProxy;
        internal const string IdmName = "TouchpadIDM";
        /// <summary>
        /// The helper is created on first access and the same instance is reused afterwards.
        /// </summary>
        private IDiagWrapperHelper TouchPadDiagWrapper => LazyInitializer.EnsureInitialized(ref _touchPadDiagWrapper, () => new TouchPadDiagWrapperHelper());

        /// <summary>
        /// A wrapper id "7" becomes key "TouchPad_7" with value "7". Duplicate wrapper ids make
        /// ToDictionary throw.
        /// </summary>
        private Dictionary<string, string> CreateItemIdMap() =>
            TouchPadDiagWrapper.GetValidItemIds().ToDictionary(x => $"TouchPad_{x}", x => x);

        public TouchPadDiagnostic(IAgent agent) : base(LogId, TouchPadDiagnosticInfo.Guid)
        {
            _retriever = new TouchPadInfoRetriever(_log);
            _log.Verbose("Constructed TouchPadDiagnostic");
        }

        public override List<string> GetItemIds(Guid diagnosticId)
        {
            // A new map is built on every call, so the ids follow the wrapper's current
            // configuration.
            _itemIdMap = new Lazy<Dictionary<string, string>>(() => CreateItemIdMap());
            return _itemIdMap.Value?.Keys.ToList();
        }

        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.CollectData(cancellationToken);
        }
        public override bool IsCommodityDiagnosticsSupported(int ProcessID)
        {
            // Touchpad tests are refused when the given process runs in a remote session.
            if (RDPHelper.IsRemoteSession(ProcessID))
            {
                _log.Verbose("Cannot run Touchpad test in Remote session");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Translates a prefixed item id back to the wrapper's id. An unknown id throws
        /// InvalidOperationException, which RunTestAsync's catch turns into a Fail result.
        /// </summary>
        private string GetItemIdMappedValue(string dtpItemId)
        {
            if (!_itemIdMap.Value.ContainsKey(dtpItemId))
            {
                throw new InvalidOperationException($"Invalid DTP item id {dtpItemId}");
            }

            return _itemIdMap.Value[dtpItemId];
        }

        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<TouchPadDiagnosticResult>>> RunTouchPadDiagAsync(List<string> itemIDs,
            TouchPadDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            var datatypeGuid = new TouchPadDiagnosticResult().Metadata.GetDatatypeGuid();
            // Device status is looked up under the HID device class for the requested items.
            var itemsWithStatus = GetDeviceStatus(databuffers: datatypeGuid, itemIDs: itemIDs, progress: progress, testName: GetTestName(), testKey: GetTestKey(),
                pid: arguments.AppProcessId, guid: WindowsNativeConstants.GUID_DEVCLASS_HIDCLASS);

            if (!itemsWithStatus.Any())
                return new List<DiagnosticsDatatypeItem<TouchPadDiagnosticResult>>();

            int deviceIndex = 1;
            int totalDeviceCount = itemsWithStatus.Count();
            // Assign UiHandler interface
            UiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

            var results = new List<DiagnosticsDatatypeItem<TouchPadDiagnosticResult>>();

            foreach (var device in itemsWithStatus)
            {
                // The second of three devices gives (int)(2 * 100 / 3) = 66.
                var progressPercentage = (int)((double)deviceIndex * 100 / totalDeviceCount);

                // Missing devices are checked before driver failures. Only devices that are
                // detected and not failed add an entry, so results can be shorter than itemIDs.
                if (!device.isDetected)
                {
                    SendNoDeviceProgressUpdate(progress: progress, testName: GetTestName(), testKey: GetTestKey(), deviceId: device.itemId, overallProgress: progressPercentage);
                }
                else if (device.isFailed)
                {
                    SendDeviceDriverErrorProgressUpdate(progress: progress, testName: GetTestName(), testKey: GetTestKey(), overallProgress: progressPercentage, itemId: device.itemId);
                }
                else
                {
                    // The item id doubles as the entry's version, and the run time is the current
                    // UTC time.
                    results.Add(new DiagnosticsDatatypeItem<TouchPadDiagnosticResult>(value: await RunTestAsync(
                        diagnosticType: arguments.GetDiagnosticType(),
                        itemId: device.itemId,
                        progress: progress,
                        deviceIndex: deviceIndex,
                        totalDeviceCount: totalDeviceCount,
                        cancellationToken: cancellationToken), version: device.itemId, lastRunDate: DateTimeOffset.UtcNow));
                }

                // The index also advances for skipped devices, so their share still counts toward
                // the percentage.
                deviceIndex++;
            }
            return results;
        }

        private string GetTestName()
        {
            return "Touchpad - Functional Tests";
        }

        private string GetTestKey()
        {
            return "idiag.touchpad.test";
        }

        private async Task<TouchPadDiagnosticResult> RunTestAsync(TouchPadDiagnosticType diagnosticType, string itemId, IProgress<ProgressUpdate> progress,
            int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            // The result starts as a failure with an empty string until the test outcome is
            // evaluated.
            TouchPadDiagnosticResult result = new TouchPadDiagnosticResult()
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult() { Iteration = 1, TotalIterations = 1, Result = false, ResultString = string.Empty }
            };

            // The first report marks the device as Skipped with status code D1101. Later steps
            // overwrite these fields.
            var progressData = new ProgressUpdate()
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = DateTimeOffset.UtcNow.ToTimestamp(),
                TestName = GetTestName(),
                TestKey = GetTestKey(),
                Result = ResultType.Skipped,
                ResultKey = GetMappedResultKey(ResultType.Skipped),
                DeviceId = itemId,
                StatusCode = "D1101",
                REKey = "Touchpad_D1101"
            };
            return await Task.Run(async () =>
            {
                // Cancelling the token sets the wrapper's cancel flag. The registration is
                // disposed when the lambda ends, so later cancellations have no effect.
                using var cancelTestCancellationTokenRegistration = cancellationToken.Register(() =>
                {
                    TouchPadDiagWrapper.SetCancelFlag(true);
                });

                try
                {
                    // A copy is reported each time because progressData keeps changing afterwards.
                    progress?.Report(progressData.Clone());
                    _log.Debug($"{nameof(TouchPadDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                    string testResult = string.Empty;

                    // The UI step runs only when a proxy was supplied. Otherwise testResult stays
                    // empty when it is mapped.
                    if (UiEngineInterfaceProxy != null)
                    {
                        await UiEngineInterfaceProxy.InvokeUI(IdmName, 0, GetItemIdMappedValue(itemId), null, cancellationToken);
							 
						// Polls the UI status until it returns anything other than the empty
						// string, null included.
						while(testResult == "")
						{
							testResult = await UiEngineInterfaceProxy.GetTestStatus();
						}
                        await UiEngineInterfaceProxy.GetTestErrorCodes();
                    }

                    // The wrapper's callback copies its percentage into Progress and reports a
                    // snapshot.
                    TouchPadDiagWrapper.RunAsync(GetItemIdMappedValue(itemId), diagnosticType.ToString(), (cbd) =>
                    {
                        progressData.Progress = cbd.PercentageComplete;
                        progress?.Report(progressData.Clone());
                    });

                    // Duration runs from the first report's start time to now.
                    progressData.Duration = DateTimeOffset.UtcNow.ToTimestamp() - progressData.StartTime;
                    progressData.Progress = 100;
                    // The UI status string decides the result type, which gives the key that
                    // EvaluateOverallResult turns into the result string and flag.
                    progressData.Result = GetMappedResultType(testResult);
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                }
                catch (Exception ex)
                {
                    // Any exception, including an unknown item id, is recorded as Fail with the
                    // same evaluation as a normal run.
                    progressData.Result = ResultType.Fail;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                    _log.Error(ErrorMessage).Debug($"TouchPad Diagnostic Failed: {ex.Message}");
                }
                finally
                {
                    // Overall progress is this device's share of all devices, for example device 1
                    // of 3 gives 33. The last device always reports 100.
                    progressData.OverallProgress = (int)((double)deviceIndex / totalDeviceCount * 100);
                    progressData.IsDiagnosticCompleted = true;
                    if (deviceIndex == totalDeviceCount && progressData.OverallProgress != 100)
                        progressData.OverallProgress = 100;

                    progress?.Report(progressData.Clone());
                    _log.Info($"{nameof(TouchPadDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }

                // The result is returned whether the test passed or failed. Task.Run gets the same
                // token, so a token that is already cancelled stops the task before it starts.
                return result;
            }, cancellationToken);
                        
        }
    }
}
