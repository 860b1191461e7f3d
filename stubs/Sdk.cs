// Stand-in for the diagnostics agent's SDK: the plug-in annotations, the agent, logging, metadata,
// the result types and the common telemetry format.
using Google.Protobuf;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        // The host knows a plug-in by its id; nothing here reads it.
        public PluginAttribute(string id, string name) => Name = name;

        public string Name { get; }
        public string Version { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Marks the method the host runs as the plug-in's diagnostic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The host's agent, handed to the plug-in's constructor.
    /// </summary>
    public interface IAgent
    {
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Verbose(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Info(string message);
        IDtpLog Error(string message);
    }

    /// <summary>
    /// Writes each entry as one line to standard error, with its level and log id.
    /// </summary>
    public class Logger(string logId) : IDtpLog
    {
        public IDtpLog Verbose(string message) => Write("VERBOSE", message);
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception.Message}");
        public IDtpLog Info(string message) => Write("INFO", message);
        public IDtpLog Error(string message) => Write("ERROR", message);

        private Logger Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} [{logId}] {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    /// <summary>
    /// Base of classes that log.
    /// </summary>
    public abstract class DebugExProperty
    {
        protected DebugExProperty(IDtpLog log)
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    public record DatatypeMetadata(Guid Guid, string Name);
}

namespace Torritix.TechHub.Metadata
{
    public static class TouchPadDiagnosticInfo
    {
        public static readonly Guid Guid = new("fcdee1a1-ebfd-4798-a79a-34df0ba1e59a");
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class MetadataExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.Guid;
    }
}

namespace Torritix.TechHub.Common
{
    public class CommodityDataCommonFormat
    {
        public Guid DatatypeGuid { get; init; }
        public string DatatypeName { get; init; } = string.Empty;
        public string ItemId { get; init; } = string.Empty;
        public bool IsTestable { get; init; }

        /// <summary>
        /// The telemetry message as protobuf JSON.
        /// </summary>
        public string Data { get; init; } = string.Empty;

        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, IMessage message, string itemId, bool isTestable) =>
            new()
            {
                DatatypeGuid = metadata.Guid,
                DatatypeName = metadata.Name,
                ItemId = itemId,
                IsTestable = isTestable,
                Data = JsonFormatter.Default.Format(message)
            };
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    public enum TouchPadDiagnosticType
    {
        Functional
    }

    public class DiagnosticResult
    {
        public int Iteration { get; set; }
        public int TotalIterations { get; set; }
        public bool Result { get; set; }
        public string ResultString { get; set; } = string.Empty;
    }

    public class TouchPadDiagnosticResult
    {
        public TouchPadDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; } = new();
        public DatatypeMetadata Metadata { get; } = new(TouchPadDiagnosticInfo.Guid, nameof(TouchPadDiagnosticResult));
    }

    public class TouchPadDiagnosticArguments
    {
        public int AppProcessId { get; set; }
        public UIEngine.uiEngineServerInterfaces? UiEngineInterfaceProxy { get; set; }
        public TouchPadDiagnosticType DiagnosticType { get; set; }

        public TouchPadDiagnosticType GetDiagnosticType() => DiagnosticType;
    }

    public class DiagnosticsDatatypeItem<T>(T value, string version, DateTimeOffset lastRunDate)
    {
        public T Value { get; } = value;
        public string Version { get; } = version;
        public DateTimeOffset LastRunDate { get; } = lastRunDate;
    }
}
