// Stand-in for the host SDK's base classes of a diagnostic plug-in and of a diagnostic engine's
// wrapper helper.
using System.Reflection;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public abstract class BaseDiagnosticPlugin
    {
        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new Logger(logId);
        }

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        public abstract bool IsCommodityDiagnosticsSupported(int processId);

        /// <summary>
        /// One entry per item id, in order: the text after the item id's first '_' is a device
        /// instance id looked up among the machine's devices of class <paramref name="guid"/>.
        /// </summary>
        protected List<(string itemId, bool isDetected, bool isFailed)> GetDeviceStatus(Guid databuffers, List<string> itemIDs,
            IProgress<ProgressUpdate> progress, string testName, string testKey, int pid, string guid)
        {
            var devices = new List<DeviceInformation>();
            DeviceEnumeration.GetAllDevInfoForClassGuid(guid, devices);

            return itemIDs.Select(itemId =>
            {
                var deviceId = itemId[(itemId.IndexOf('_') + 1)..];
                var device = devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                return (itemId, device != null, device?.ProblemCode is not null and not 0);
            }).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId, int overallProgress) =>
            SendCompletedProgressUpdate(progress, testName, testKey, deviceId, overallProgress, ResultType.Skipped);

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, string itemId) =>
            SendCompletedProgressUpdate(progress, testName, testKey, itemId, overallProgress, ResultType.Fail);

        private void SendCompletedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId, int overallProgress, ResultType result) =>
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                DeviceId = deviceId,
                OverallProgress = overallProgress,
                Progress = 100,
                IsDiagnosticCompleted = true,
                Result = result,
                ResultKey = GetMappedResultKey(result)
            });

        /// <summary>
        /// The result type named by the status, in any case; anything else is Fail.
        /// </summary>
        protected ResultType GetMappedResultType(string status) =>
            Enum.GetValues<ResultType>().FirstOrDefault(type => string.Equals(type.ToString(), status, StringComparison.OrdinalIgnoreCase), ResultType.Fail);

        protected string GetMappedResultKey(ResultType type) => $"idiag.result.{type.ToString().ToLowerInvariant()}";

        /// <summary>
        /// Passes only when every key is Pass's; the string names the first key's type that is not Pass.
        /// </summary>
        protected (string ResultString, bool Result) EvaluateOverallResult(List<string> keys)
        {
            var notPassed = keys.FirstOrDefault(key => key != GetMappedResultKey(ResultType.Pass));
            return notPassed == null
                ? (ResultType.Pass.ToString(), true)
                : (Enum.GetValues<ResultType>().First(type => GetMappedResultKey(type) == notPassed).ToString(), false);
        }
    }
}

namespace Torritix.Common.DiagWrapper.Helper
{
    public interface IDiagWrapperHelper
    {
        List<string> GetValidItemIds();

        void SetCancelFlag(bool cancel);

        /// <summary>
        /// Returns when the engine's run has ended.
        /// </summary>
        void RunAsync(string itemId, string testType, Action<DiagWrapperCallbackData> callback);
    }

    public class DiagWrapperCallbackData
    {
        public float PercentageComplete { get; init; }
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>
    /// Calls the methods of a diagnostic engine's wrapper, found by name.
    /// </summary>
    public abstract class BaseDiagWrapperHelper<T> : IDiagWrapperHelper where T : new()
    {
        protected readonly T _wrapper = new();
        protected readonly MethodInfo? _getConfiguration = typeof(T).GetMethod("GetConfiguration");
        private readonly MethodInfo _run = typeof(T).GetMethod("Run")!;
        private readonly MethodInfo _setCancelFlag = typeof(T).GetMethod("SetCancelFlag")!;

        public abstract List<string> GetValidItemIds();

        public void SetCancelFlag(bool cancel) => _setCancelFlag.Invoke(_wrapper, [cancel]);

        public void RunAsync(string itemId, string testType, Action<DiagWrapperCallbackData> callback) =>
            _run.Invoke(_wrapper, [itemId, testType, (Action<float>)(percentage => callback(new DiagWrapperCallbackData { PercentageComplete = percentage }))]);
    }
}
