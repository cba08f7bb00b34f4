using System.Text.Json.Serialization;

// The forwarder events as ForwarderEventsQueue keeps them and persists them with System.Text.Json:
// each detail class has a parameterless constructor for the serializer and a copy constructor.
namespace QuameDor
{
    /// <summary>
    /// One queued event as written to the events file; only the details of its Type are set.
    /// </summary>
    public class ForwarderEventAnnotated
    {
        [JsonPropertyName("seqno")]
        public ulong Seqno { get; set; }
        [JsonPropertyName("type")]
        public EventType Type { get; set; }
        [JsonPropertyName("kind")]
        public EventKind Kind { get; set; }
        [JsonPropertyName("level")]
        public EventLevel Level { get; set; }
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }
        [JsonPropertyName("details_file_upload_failed")]
        public AlertDetailsUploadFailed DetailsFileUploadFailed { get; set; }
        [JsonPropertyName("details_file_sightings_failed")]
        public AlertDetailsFileSightingsFailed DetailsFileSightingsFailed { get; set; }
        [JsonPropertyName("details_trace_assert")]
        public AlertDetailsTraceAssert DetailsTraceAssert { get; set; }
        [JsonPropertyName("details_log_truncated")]
        public AlertDetailsLogTruncated DetailsLogTruncated { get; set; }
        [JsonPropertyName("details_update_failed")]
        public AlertDetailsUpdateFailed DetailsUpdateFailed { get; set; }
        [JsonPropertyName("details_restart_due_critical_error")]
        public AlertDetailsRestartDueCriticalError DetailsRestartDueCriticalError { get; set; }
        [JsonPropertyName("details_driver_connect_failed")]
        public AlertDetailsDriverConnectFailed DetailsDriverConnectFailed { get; set; }
        [JsonPropertyName("details_driver_configuration_failed")]
        public AlertDetailsDriverConfigurationFailed DetailsDriverEnableDisableFailed { get; set; }
        [JsonPropertyName("details_rate_control_failed")]
        public AlertDetailsRateConlrolFailed DetailsRateConlrolFailed { get; set; }
        [JsonPropertyName("details_audit_log")]
        public AuditLogDetails DetailsAuditLog { get; set; }
        [JsonPropertyName("details_telemetry_performance_counters")]
        public TelemetryPerformanceCountersDetails DetailsTelemetryPerformanceCounters { get; set; }
    }

    public class AlertDetailsUploadFailed
    {
        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; set; }
        [JsonPropertyName("upload_url")]
        public string UploadUrl { get; set; }
        [JsonPropertyName("file_name")]
        public string FileName { get; set; }
        [JsonPropertyName("file_size")]
        public ulong FileSize { get; set; }
        [JsonPropertyName("hash")]
        public string Hash { get; set; }

        public AlertDetailsUploadFailed() { }

        public AlertDetailsUploadFailed(AlertDetailsUploadFailed other)
        {
            ErrorMessage = other.ErrorMessage;
            UploadUrl = other.UploadUrl;
            FileName = other.FileName;
            FileSize = other.FileSize;
            Hash = other.Hash;
        }
    }

    public class AlertDetailsFileSightingsFailed
    {
        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; set; }
        [JsonPropertyName("status_code")]
        public uint StatusCode { get; set; }

        public AlertDetailsFileSightingsFailed() { }

        public AlertDetailsFileSightingsFailed(AlertDetailsFileSightingsFailed other)
        {
            ErrorMessage = other.ErrorMessage;
            StatusCode = other.StatusCode;
        }
    }

    public class AlertDetailsTraceAssert
    {
        [JsonPropertyName("function_name")]
        public string FunctionName { get; set; }
        [JsonPropertyName("line_number")]
        public uint LineNumber { get; set; }
        [JsonPropertyName("assert_clause")]
        public string AssertClause { get; set; }

        public AlertDetailsTraceAssert() { }

        public AlertDetailsTraceAssert(AlertDetailsTraceAssert other)
        {
            FunctionName = other.FunctionName;
            LineNumber = other.LineNumber;
            AssertClause = other.AssertClause;
        }
    }

    public class AlertDetailsLogTruncated
    {
        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; set; }

        public AlertDetailsLogTruncated() { }

        public AlertDetailsLogTruncated(AlertDetailsLogTruncated other)
        {
            ErrorMessage = other.ErrorMessage;
        }
    }

    public class AlertDetailsUpdateFailed
    {
        [JsonPropertyName("log_message")]
        public string LogMessage { get; set; }

        public AlertDetailsUpdateFailed() { }

        public AlertDetailsUpdateFailed(AlertDetailsUpdateFailed other)
        {
            LogMessage = other.LogMessage;
        }
    }

    public class AlertDetailsRestartDueCriticalError
    {
        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; set; }

        public AlertDetailsRestartDueCriticalError() { }

        public AlertDetailsRestartDueCriticalError(AlertDetailsRestartDueCriticalError other)
        {
            ErrorMessage = other.ErrorMessage;
        }
    }

    public class AlertDetailsDriverConnectFailed
    {
        [JsonPropertyName("error_description")]
        public string ErrorDescription { get; set; }
        [JsonPropertyName("error_code")]
        public uint ErrorCode { get; set; }
        [JsonPropertyName("service_protocol_version")]
        public ulong ServiceProtocolVersion { get; set; }
        [JsonPropertyName("driver_protocol_version")]
        public ulong DriverProtocolVersion { get; set; }

        public AlertDetailsDriverConnectFailed() { }

        public AlertDetailsDriverConnectFailed(AlertDetailsDriverConnectFailed other)
        {
            ErrorDescription = other.ErrorDescription;
            ErrorCode = other.ErrorCode;
            ServiceProtocolVersion = other.ServiceProtocolVersion;
            DriverProtocolVersion = other.DriverProtocolVersion;
        }
    }

    public class AlertDetailsDriverConfigurationFailed
    {
        [JsonPropertyName("error_description")]
        public string ErrorDescription { get; set; }
        [JsonPropertyName("enable_failed")]
        public bool EnableFailed { get; set; }

        public AlertDetailsDriverConfigurationFailed() { }

        public AlertDetailsDriverConfigurationFailed(AlertDetailsDriverConfigurationFailed other)
        {
            ErrorDescription = other.ErrorDescription;
            EnableFailed = other.EnableFailed;
        }
    }

    public class AlertDetailsRateConlrolFailed
    {
        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; set; }
        [JsonPropertyName("error_code")]
        public uint ErrorCode { get; set; }

        public AlertDetailsRateConlrolFailed() { }

        public AlertDetailsRateConlrolFailed(AlertDetailsRateConlrolFailed other)
        {
            ErrorMessage = other.ErrorMessage;
            ErrorCode = other.ErrorCode;
        }
    }

    public class AuditLogDetails
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }

        public AuditLogDetails() { }

        public AuditLogDetails(AuditLogDetails other)
        {
            Message = other.Message;
        }
    }

    public class TelemetryPerformanceCountersDetails
    {
        [JsonPropertyName("sampling_start_time")]
        public DateTime SamplingStartTime { get; set; }
        [JsonPropertyName("sampling_interval")]
        public TelemetryInterval SamplingInterval { get; set; }
        [JsonPropertyName("counters")]
        public Dictionary<string, ulong> Counters { get; set; }
        [JsonPropertyName("counters_revision")]
        public string CountersRevision { get; set; }

        public TelemetryPerformanceCountersDetails() { }

        public TelemetryPerformanceCountersDetails(TelemetryPerformanceCountersDetails other)
        {
            SamplingStartTime = other.SamplingStartTime;
            SamplingInterval = new TelemetryInterval(other.SamplingInterval);
            Counters = new Dictionary<string, ulong>(other.Counters);
            CountersRevision = other.CountersRevision;
        }
    }

    /// <summary>
    /// A length of time in seconds and nanoseconds.
    /// </summary>
    public class TelemetryInterval
    {
        [JsonPropertyName("seconds")]
        public ulong Seconds { get; set; }
        [JsonPropertyName("nanos")]
        public int Nanos { get; set; }

        public TelemetryInterval() { }

        public TelemetryInterval(ulong seconds, int nanos)
        {
            Seconds = seconds;
            Nanos = nanos;
        }

        public TelemetryInterval(TelemetryInterval other) : this(other.Seconds, other.Nanos) { }
    }

    /// <summary>
    /// The host events are recorded for. A record, so == compares the three values.
    /// </summary>
    public record HostInfo
    {
        public string HostName { get; set; }
        public ForwarderVersion ForwarderVersion { get; set; }
        public string FreeformOS { get; set; }
    }
}
