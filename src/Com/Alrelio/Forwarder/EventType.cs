#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

#region Enums

namespace Com.Alrelio.Forwarder {
  /// <summary>Alrelio forwarder EventType
  /// Defines forwarder event type. These can be extended in the future.
  /// When a new event is added please ensure that it has been communicated
  /// to the event consumers. New event should be assigned new value.
  /// </summary>
  public enum EventType {
    /// <summary>Invalid, event type is undefined</summary>
    [pbr::OriginalName("EVENTTYPE_UNDEFINED")] Undefined = 0,
    /// <summary>Alerts produced by the product and triggered when file reporting is enabled</summary>
    [pbr::OriginalName("ALERT_FILE_UPLOAD_FAILED")] AlertFileUploadFailed = 1,
    /// <summary>Alerts produced by the product and triggered when trace assertion is enabled
    /// in the debug configuration. Should not be observed during normal operation
    /// of the forwarder.
    /// </summary>
    [pbr::OriginalName("ALERT_TRACE_ASSERT")] AlertTraceAssert = 2,
    /// <summary>QuameDor Auditing event types
    /// Indicates that audit update was requested both from the cloud and from
    /// the management console
    /// </summary>
    [pbr::OriginalName("AUDIT_UPDATE_REQUESTED")] AuditUpdateRequested = 3,
    /// <summary>Indicates that back scan started</summary>
    [pbr::OriginalName("AUDIT_BACKSCAN_STARTED")] AuditBackscanStarted = 4,
    /// <summary>Indicates that back scan completed</summary>
    [pbr::OriginalName("AUDIT_BACKSCAN_COMPLETED")] AuditBackscanCompleted = 5,
    /// <summary>Performance counters, programmable period between instances can be configured
    /// CPU temperature, CPU clock speed, memory unused, I/O rates to device, I/O rates from device, other info
    /// </summary>
    [pbr::OriginalName("TELEMETRY_PERFORMANCE_COUNTERS")] TelemetryPerformanceCounters = 6,
    /// <summary>Log has been truncated because it ended up being larger than the maximum size
    /// the product is willing to upload.
    /// </summary>
    [pbr::OriginalName("ALERT_LOG_TRUNCATED")] AlertLogTruncated = 7,
    /// <summary>Indicates that sleep mode is enabled</summary>
    [pbr::OriginalName("AUDIT_SLEEP_MODE_ENABLED")] AuditSleepModeEnabled = 8,
    /// <summary>Indicates that unexpected failure occured when sending file sightings to the server</summary>
    [pbr::OriginalName("ALERT_FILE_SIGHTINGS_FAILED")] AlertFileSightingsFailed = 9,
    /// <summary>Indicates that service failed to update</summary>
    [pbr::OriginalName("ALERT_UPDATE_FAILED")] AlertUpdateFailed = 10,
    /// <summary>Indicates that service was updated successfully</summary>
    [pbr::OriginalName("AUDIT_UPDATE_COMPLETED")] AuditUpdateCompleted = 11,
    /// <summary>Alert of service running, while critical error flag is set</summary>
    [pbr::OriginalName("ALERT_RESTART_DUE_CRITICAL_ERROR")] AlertRestartDueCriticalError = 12,
    /// <summary>Service driver enabled</summary>
    [pbr::OriginalName("AUDIT_DRIVER_ENABLED")] AuditDriverEnabled = 13,
    /// <summary>Driver connection has failed</summary>
    [pbr::OriginalName("ALERT_DRIVER_CONNECT_FAILED")] AlertDriverConnectFailed = 14,
    /// <summary>Driver configuration has failed</summary>
    [pbr::OriginalName("ALERT_DRIVER_CONFIGURATION_FAILED")] AlertDriverConfigurationFailed = 15,
    /// <summary>Service driver disabled</summary>
    [pbr::OriginalName("AUDIT_DRIVER_DISABLED")] AuditDriverDisabled = 16,
    /// <summary>Indicates that sleep mode is disabled</summary>
    [pbr::OriginalName("AUDIT_SLEEP_MODE_DISABLED")] AuditSleepModeDisabled = 17,
    /// <summary>Forwarder product has been uninstalled</summary>
    [pbr::OriginalName("AUDIT_FORWARDER_UNINSTALLED")] AuditForwarderUninstalled = 18,
    /// <summary>The product failed to apply rate control</summary>
    [pbr::OriginalName("ALERT_RATE_CONTROL_FAILED")] AlertRateControlFailed = 19,
  }

}

#endregion Enums

#endregion Designer generated code
