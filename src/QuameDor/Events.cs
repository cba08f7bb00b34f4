using Com.Alrelio.Forwarder;
using MivoRia;

namespace QuameDor
{
    // Event kinds
    public enum EventKind
    {
        /// <summary>
        /// Zero marks an undefined kind, as in the protobuf enums.
        /// </summary>
        EVENTKIND_UNDEFINED = 0,
        ALERT = 1,
        AUDIT = 2,
        TELEMETRY = 3
    }

    // C# representation of Event type
    public enum EventType
    {
        /// <summary>
        /// Mirrors Com.Alrelio.Forwarder.EventType value for value, so a cast keeps meaning; add
        /// entries to both enums with the same number.
        /// </summary>
        EVENTTYPE_UNDEFINED = 0,
        ALERT_FILE_UPLOAD_FAILED = 1,
        ALERT_TRACE_ASSERT = 2,
        AUDIT_UPDATE_REQUESTED = 3,
        AUDIT_BACKSCAN_STARTED = 4,
        AUDIT_BACKSCAN_COMPLETED = 5,
        TELEMETRY_PERFORMANCE_COUNTERS = 6,
        ALERT_LOG_TRUNCATED = 7,
        AUDIT_SLEEP_MODE_ENABLED = 8,
        ALERT_FILE_SIGHTINGS_FAILED = 9,
        ALERT_UPDATE_FAILED = 10,
        AUDIT_UPDATE_COMPLETED = 11,
        ALERT_RESTART_DUE_CRITICAL_ERROR = 12,
        AUDIT_DRIVER_ENABLED = 13,
        ALERT_DRIVER_CONNECT_FAILED = 14,
        ALERT_DRIVER_CONFIGURATION_FAILED = 15,
        AUDIT_DRIVER_DISABLED = 16,
        AUDIT_SLEEP_MODE_DISABLED = 17,
        AUDIT_FORWARDER_UNINSTALLED = 18,
        ALERT_RATE_CONTROL_FAILED = 19
    }

    public enum EventLevel
    {
        /// <summary>
        /// Members are numbered implicitly from 0, so reordering changes stored or sent values.
        /// </summary>
        EventLevel_Undefined,
        Critical,
        Warning,
        Information,
        Diagnostic
    }

    // Event interface defines the functions that all events must implement to be part of
    // event router.
    public interface IEvent
    {
        /// <summary>
        /// Every event routed to consumers must report its numeric id.
        /// </summary>
        Int32 GetEventId();
    }
}

namespace QuameDor.EventConsumers
{
    public interface IEventConsumer
    {
        /// <summary>
        /// Consumers receive events asynchronously and report the outcome as a bool.
        /// </summary>
        Task<bool> Receive(IEvent e);
    };
}
