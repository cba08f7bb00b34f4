/*
 * Keeps a size-bounded, in-memory log of forwarder events (alerts, audit entries and one latest
 * telemetry snapshot), gives each a rising sequence number, and saves the whole log as a JSON file
 * grouped by host. Each public Add method builds an event with a tick-based timestamp and the
 * current host id. It then assigns the sequence number under a write lock, stores the event in
 * eventCollection plus the matching index list or telemetry slot, and signals the EventWriter
 * worker. The worker waits for that signal, pauses for a set delay and rewrites the file while
 * IsDirty reports numbers that were never saved. Acknowledgements arrive through
 * DiscardAcceptedEvents, which either drops events by number or renumbers them all. The
 * constructor reads the file back, so numbering continues past the saved events.
 */
using MivoRia;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Text.Json;
using Microsoft.VisualStudio.Threading;
using Serilog;

using System.Runtime.Versioning;

namespace QuameDor
{
    /// <summary>
    /// Methods whose names end in Locked expect the caller to already hold queueLock. The public
    /// entry points take that lock themselves before calling them, using a read lock to snapshot
    /// and a write lock to change anything.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ForwarderEventsQueue
    {
        /// <summary>
        /// Prefix for log messages. It is static so that the nested RecordedCounters and the static
        /// helpers can use it too.
        /// </summary>
        private static readonly string _moduleName = "ForwarderEventsQueue";
        // Max number of alerts to keep in the queue
        private const int MaxNumberOfAlerts = 50;

        // Max number of audit logs to keep on the queue
        private const int MaxNumberOfAuditLogs = 50;

        /// <summary>
        /// Next sequence number to hand out. It starts at 1 so that 0 can mean "nothing" in
        /// lastPersistedEventNo and in the largest-number results of Serialize. It is advanced only
        /// while the write lock is held, and LoadEventLocked moves it past every number read from
        /// the file.
        /// </summary>
        private ulong nextEventSeqNo = 1;

        // Complete set of alerts
        private LinkedList<ulong> alerts = new System.Collections.Generic.LinkedList<ulong>();

        // Complete set of audit logs
        private LinkedList<ulong> auditLogs = new System.Collections.Generic.LinkedList<ulong>();

        // Collection of all events
        private SortedDictionary<ulong, ForwarderEvent> eventCollection = new System.Collections.Generic.SortedDictionary<ulong, ForwarderEvent>();

        // Use ReaderWriterLockSlim to protect the event collection. Allows for thread safe to read the collection.
        // Write operations on the collection are assumed to be rare. Reads are frequent.
        // ReaderWriterLockSlim is used instead of ReaderWriterLock because ReaderWriterLock has performance issues
        private readonly System.Threading.ReaderWriterLockSlim queueLock = new System.Threading.ReaderWriterLockSlim();

        // StartTickCount and StartUtcTime are used as reference point. 
        // Event's timestamp calculated by adding the (System.Environment.TickCount64-startTickCount) to the startUtcTime
        private ulong startTickCount = (ulong)System.Environment.TickCount64;

        /// <summary>
        /// Both reference values are captured at construction. Every later timestamp is this
        /// wall-clock instant plus elapsed monotonic milliseconds, so changes to the system clock
        /// while the process runs do not reorder event times.
        /// </summary>
        private DateTime startUtcTime = System.DateTime.UtcNow;

        // Collection of host metadate. Note that the assumtion that we won't be chanigng names of hosts while running.
        // The assumption holds true today because the current design enables only one host writing to this file path
        // Host names will NOT be used as a key
        private List<HostInfo> hostInfoList = new List<HostInfo>();

        // Signals the event writer that there are events to persist
        private AsyncAutoResetEvent _signalEvents = new AsyncAutoResetEvent(false);

        // last event number we persisted to file
        private ulong lastPersistedEventNo = 0;

        // last telemetry event human change weather counters caculations
        private static RecordedCounters? recordedCounters = default;

        /// <summary>
        /// Loads the saved file synchronously, so the queue is usable and numbering has resumed as
        /// soon as the constructor returns. The path must be set before LoadEvents runs because
        /// LoadEvents reads it. If the events file does not exist or cannot be read, the queue
        /// starts empty instead of throwing.
        /// </summary>
        public ForwarderEventsQueue(string eventsFilePath)
        {
            _eventsFilePath = eventsFilePath;
            LoadEvents();
        }

        /// <summary>
        /// One stored event: its sequence number, tick-derived timestamp, type, host id (a position
        /// in hostInfoList) and a details union in which only the member matching eventType is
        /// meaningful. Because it is a struct, every dictionary read returns a copy, so a change
        /// made to a local copy must be written back into eventCollection to take effect.
        /// </summary>
        private struct ForwarderEvent
        {
            public ulong seqno;
            public DateTime eventUtcTime;
            public EventType eventType;
            public ForwarderEventDetail eventDetails;
            public uint eventHostId;    

            /// <summary>
            /// Converts the event to its JSON shape and chooses Kind and Level from the type.
            /// Upload, sightings and rate-control failures are Warning; trace assert, log
            /// truncated, restart and telemetry are Diagnostic; update, driver-connect and
            /// driver-configuration failures are Critical; every audit type is Information. For any
            /// other type it returns false with a null result, and SerializeHostEventsLocked then
            /// leaves that event out of the file.
            /// </summary>
            public bool ToSerializable(out ForwarderEventAnnotated? eventAnnotated)
            {
                switch (eventType)
                {
                    case EventType.ALERT_FILE_UPLOAD_FAILED:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_FILE_UPLOAD_FAILED,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Warning,
                            Timestamp = this.eventUtcTime,
                            DetailsFileUploadFailed = new AlertDetailsUploadFailed(eventDetails.alertUploadFailed)
                        };
                        break;
                    case EventType.ALERT_FILE_SIGHTINGS_FAILED:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_FILE_SIGHTINGS_FAILED,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Warning,
                            Timestamp = this.eventUtcTime,
                            DetailsFileSightingsFailed = new AlertDetailsFileSightingsFailed(eventDetails.alertFileSightingsFailed)
                        };
                        break;

                    case EventType.ALERT_TRACE_ASSERT:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_TRACE_ASSERT,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Diagnostic,
                            Timestamp = this.eventUtcTime,
                            DetailsTraceAssert = new AlertDetailsTraceAssert(eventDetails.alertTraceAssert)
                        };
                        break;
                    case EventType.ALERT_LOG_TRUNCATED:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_LOG_TRUNCATED,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Diagnostic,
                            Timestamp = this.eventUtcTime,
                            DetailsLogTruncated = new AlertDetailsLogTruncated(eventDetails.alertLogTruncated)
                        };
                        break;
                    case EventType.ALERT_UPDATE_FAILED:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_UPDATE_FAILED,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Critical,
                            Timestamp = this.eventUtcTime,
                            DetailsUpdateFailed = new AlertDetailsUpdateFailed(eventDetails.alertUpdateFailed)
                        };
                        break;

                    case EventType.ALERT_RESTART_DUE_CRITICAL_ERROR:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_RESTART_DUE_CRITICAL_ERROR,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Diagnostic,
                            Timestamp = this.eventUtcTime,
                            DetailsRestartDueCriticalError = new AlertDetailsRestartDueCriticalError(eventDetails.alertRestartDueCriticalError)
                        };
                        break;

                    case EventType.ALERT_DRIVER_CONNECT_FAILED:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_DRIVER_CONNECT_FAILED,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Critical,
                            Timestamp = this.eventUtcTime,
                            DetailsDriverConnectFailed = new AlertDetailsDriverConnectFailed(eventDetails.alertDriverConnectFailed)
                        };
                        break;
                    case EventType.ALERT_DRIVER_CONFIGURATION_FAILED:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_DRIVER_CONFIGURATION_FAILED,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Critical,
                            Timestamp = this.eventUtcTime,
                            DetailsDriverEnableDisableFailed = new AlertDetailsDriverConfigurationFailed(eventDetails.alertDriverEnableDisabledFailed)
                        };
                        break;

                    case EventType.ALERT_RATE_CONTROL_FAILED:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.ALERT_RATE_CONTROL_FAILED,
                            Kind = EventKind.ALERT,
                            Level = EventLevel.Warning,
                            Timestamp = this.eventUtcTime,
                            DetailsRateConlrolFailed = new AlertDetailsRateConlrolFailed(eventDetails.alertRateConlrolFailed)
                        };
                        break;
                    // All nine audit types share one details shape and keep their own eventType in
                    // Type, so a single branch serves them all.
                    case EventType.AUDIT_UPDATE_REQUESTED:
                    case EventType.AUDIT_BACKSCAN_STARTED:
                    case EventType.AUDIT_BACKSCAN_COMPLETED:
                    case EventType.AUDIT_SLEEP_MODE_ENABLED:
                    case EventType.AUDIT_UPDATE_COMPLETED:
                    case EventType.AUDIT_DRIVER_ENABLED:
                    case EventType.AUDIT_DRIVER_DISABLED:
                    case EventType.AUDIT_SLEEP_MODE_DISABLED:
                    case EventType.AUDIT_FORWARDER_UNINSTALLED:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = eventType,
                            Kind = EventKind.AUDIT,
                            Level = EventLevel.Information,
                            Timestamp = this.eventUtcTime,
                            DetailsAuditLog= new AuditLogDetails(eventDetails.auditLog)
                        };
                        break;

                    // Telemetry gets its own Kind, TELEMETRY, separate from ALERT and AUDIT, and
                    // is tagged Diagnostic.
                    case EventType.TELEMETRY_PERFORMANCE_COUNTERS:
                        eventAnnotated = new ForwarderEventAnnotated
                        {
                            Seqno = this.seqno,
                            Type = EventType.TELEMETRY_PERFORMANCE_COUNTERS,
                            Kind = EventKind.TELEMETRY,
                            Level = EventLevel.Diagnostic,
                            Timestamp = this.eventUtcTime,
                            DetailsTelemetryPerformanceCounters = new TelemetryPerformanceCountersDetails(eventDetails.telemetryPerformanceCounters)
                        };
                        break;
                    
                    // An unrecognised type is not written. Keeping this switch in step with
                    // FromSerializable and LoadEventLocked is what lets an event survive a save
                    // and a reload.
                    default:
                        eventAnnotated = null;
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Reverse of ToSerializable, used when loading. It copies the header fields, then
            /// fills the single union member named by Type. The hostId comes from the caller rather
            /// than the JSON, because ids are positions in hostInfoList, which is rebuilt at load
            /// time. For an unknown type it returns false with the header already filled in, and
            /// LoadEventLocked then drops the event.
            /// </summary>
            public static bool FromSerializable(uint hostId, ForwarderEventAnnotated eventAnnotated, out ForwarderEvent forwarderEvent)
            {
                forwarderEvent = new ForwarderEvent {
                    seqno = eventAnnotated.Seqno,
                    eventUtcTime = eventAnnotated.Timestamp,
                    eventType = eventAnnotated.Type,
                    eventHostId = hostId
                };

                switch (eventAnnotated.Type)
                {
                    case EventType.ALERT_FILE_UPLOAD_FAILED:
                        forwarderEvent.eventDetails.alertUploadFailed = new AlertDetailsUploadFailed(eventAnnotated.DetailsFileUploadFailed);
                        break;
                    case EventType.ALERT_FILE_SIGHTINGS_FAILED:
                        forwarderEvent.eventDetails.alertFileSightingsFailed = new AlertDetailsFileSightingsFailed(eventAnnotated.DetailsFileSightingsFailed);
                        break;

                    case EventType.ALERT_TRACE_ASSERT:
                        forwarderEvent.eventDetails.alertTraceAssert = new AlertDetailsTraceAssert(eventAnnotated.DetailsTraceAssert);
                        break;
                    case EventType.ALERT_LOG_TRUNCATED:
                        forwarderEvent.eventDetails.alertLogTruncated = new AlertDetailsLogTruncated(eventAnnotated.DetailsLogTruncated);
                        break;
                    case EventType.ALERT_UPDATE_FAILED:
                        forwarderEvent.eventDetails.alertUpdateFailed = new AlertDetailsUpdateFailed(eventAnnotated.DetailsUpdateFailed);
                        break;
                    case EventType.ALERT_RESTART_DUE_CRITICAL_ERROR:
                        forwarderEvent.eventDetails.alertRestartDueCriticalError = new AlertDetailsRestartDueCriticalError(eventAnnotated.DetailsRestartDueCriticalError);
                        break;
                    case EventType.ALERT_DRIVER_CONNECT_FAILED:
                        forwarderEvent.eventDetails.alertDriverConnectFailed = new AlertDetailsDriverConnectFailed(eventAnnotated.DetailsDriverConnectFailed);
                        break;
                    case EventType.ALERT_DRIVER_CONFIGURATION_FAILED:
                        forwarderEvent.eventDetails.alertDriverEnableDisabledFailed = new AlertDetailsDriverConfigurationFailed(eventAnnotated.DetailsDriverEnableDisableFailed);
                        break;
                    case EventType.ALERT_RATE_CONTROL_FAILED:
                        forwarderEvent.eventDetails.alertRateConlrolFailed = new AlertDetailsRateConlrolFailed(eventAnnotated.DetailsRateConlrolFailed);
                        break;
                    case EventType.AUDIT_UPDATE_REQUESTED:
                    case EventType.AUDIT_BACKSCAN_STARTED:
                    case EventType.AUDIT_BACKSCAN_COMPLETED:
                    case EventType.AUDIT_SLEEP_MODE_ENABLED:
                    case EventType.AUDIT_UPDATE_COMPLETED:
                    case EventType.AUDIT_DRIVER_ENABLED:
                    case EventType.AUDIT_DRIVER_DISABLED:
                    case EventType.AUDIT_SLEEP_MODE_DISABLED:
                    case EventType.AUDIT_FORWARDER_UNINSTALLED:
                        // Every audit type reads the same DetailsAuditLog property, mirroring the
                        // shared branch in ToSerializable.
                        forwarderEvent.eventDetails.auditLog = new AuditLogDetails(eventAnnotated.DetailsAuditLog);
                        break;
                    case EventType.TELEMETRY_PERFORMANCE_COUNTERS:
                        forwarderEvent.eventDetails.telemetryPerformanceCounters = new TelemetryPerformanceCountersDetails(eventAnnotated.DetailsTelemetryPerformanceCounters);
                        break;
                    default:
                        return false;
                }

                return true;
            }
        }

        // Information recorded with last telemetry event to help with human change weather calculation
        private class RecordedCounters
        {
            /// <summary>
            /// Values of the four counters at the previous telemetry event. They are kept so that
            /// the next Update can log how much each counter grew in between.
            /// </summary>
            public ulong fileOperations;
            public ulong fileScans;
            public ulong fileSightingsAcknowledged;
            public ulong fileUploadsCompleted;

            public RecordedCounters(ulong fileOperations, ulong fileScans, ulong fileSightingsAcknowledged, ulong fileUploadsCompleted)
            {
                this.fileOperations = fileOperations;
                this.fileScans = fileScans;
                this.fileSightingsAcknowledged = fileSightingsAcknowledged;
                this.fileUploadsCompleted = fileUploadsCompleted;
            }
            // Log human change friendly telemetry counters. Compare against the counters from the previous event
            public static void Update(TelemetryPerformanceCountersDetails eventDetails)
            {
                // Reads four counters by name, with GetValueOrDefault giving 0 for any name that
                // is absent, and logs each one as value:difference. The difference is taken
                // against the previous call's values in the static recordedCounters, so the first
                // call logs 0 for every difference. For example, fileScans at 150 after a previous
                // 120 logs FSC:150:30. The snapshot is static and therefore shared by all queue
                // instances. Any exception is logged here instead of reaching
                // AddTelemetryPerformanceCounters.
                try
                {
                    // Counters are looked up by the enum member's name, so keys in
                    // eventDetails.Counters must be spelled exactly like those names.
                    ulong fileOperations = eventDetails.Counters.GetValueOrDefault(PerformanceCounters.CounterType.FileOperations.ToString());
                    ulong fileScans = eventDetails.Counters.GetValueOrDefault(PerformanceCounters.CounterType.FileScans.ToString());
                    ulong fileSightingsAcknowledged = eventDetails.Counters.GetValueOrDefault(PerformanceCounters.CounterType.FileSightingsAcknowledged.ToString());
                    ulong fileUploadsCompleted = eventDetails.Counters.GetValueOrDefault(PerformanceCounters.CounterType.FileUploadsCompleted.ToString());

                    string fileOperationsDiff = recordedCounters != null ? (fileOperations - recordedCounters.fileOperations).ToString() : "0";
                    string fileScansDiff = recordedCounters != null ? (fileScans - recordedCounters.fileScans).ToString() : "0";
                    string fileSightingsAcknowledgedDiff = recordedCounters != null ? (fileSightingsAcknowledged - recordedCounters.fileSightingsAcknowledged).ToString() : "0";
                    string fileUploadsCompletedDiff = recordedCounters != null ? (fileUploadsCompleted - recordedCounters.fileUploadsCompleted).ToString() : "0";

                    Log.Logger.Information($"Telemetry event: FOP:{fileOperations}:{fileOperationsDiff}, FSC:{fileScans}:{fileScansDiff}, FSA:{fileSightingsAcknowledged}:{fileSightingsAcknowledgedDiff}, FUC:{fileUploadsCompleted}:{fileUploadsCompletedDiff}");

                    // The first call creates the snapshot; later calls overwrite its fields in
                    // place.
                    if (recordedCounters == null)
                    {
                        recordedCounters = new RecordedCounters(fileOperations, fileScans, fileSightingsAcknowledged, fileUploadsCompleted);
                    }
                    else
                    {
                        recordedCounters.fileOperations = fileOperations;
                        recordedCounters.fileScans = fileScans;
                        recordedCounters.fileSightingsAcknowledged = fileSightingsAcknowledged;
                        recordedCounters.fileUploadsCompleted = fileUploadsCompleted;
                    }
                }
                catch (Exception e)
                {
                    Log.Logger.Error(_moduleName + ": Failed to log counters. Error: " + e.Message);
                }
            }            
        }

        /// <summary>
        /// Stores an alert that already has its sequence number. Alerts are pushed at the head, so
        /// the list runs from newest to oldest and its tail holds the smallest number;
        /// DiscardEventsLocked and RemoveLastEventLocked rely on that order. Once the list grows
        /// past MaxNumberOfAlerts, the oldest alert is evicted, which may also queue a
        /// LOG_TRUNCATED alert. This method serves both new alerts and alerts reloaded from the
        /// file.
        /// </summary>
        private void
        AddAlertLocked(ForwarderEvent forwarderEvent)
        {
            // The dictionary holds the event itself and the list holds only its number, so the two
            // must always be updated together.
            eventCollection[forwarderEvent.seqno] = forwarderEvent;

            alerts.AddFirst(forwarderEvent.seqno);

            // Worked example: with 50 alerts, adding one makes 51. The oldest is dropped, bringing
            // the count back to 50. If no LOG_TRUNCATED alert exists yet, another alert is dropped
            // to reach 49, making room for the notice, which brings the count back to 50.
            if (alerts.Count > MaxNumberOfAlerts)
            {
                RemoveLastEventLocked(ref alerts);
            }
        }

        /// <summary>
        /// Same scheme as AddAlertLocked, applied to the audit list: newest at the head and capped
        /// at MaxNumberOfAuditLogs. When an audit entry is evicted, the LOG_TRUNCATED notice goes
        /// into the alert list, not into this one.
        /// </summary>
        private void
        AddAuditLogEventLocked(ForwarderEvent forwarderEvent)
        {
            eventCollection[forwarderEvent.seqno] = forwarderEvent;

            auditLogs.AddFirst(forwarderEvent.seqno);

            if (auditLogs.Count > MaxNumberOfAuditLogs)
            {
                RemoveLastEventLocked(ref auditLogs);
            }
        }

        /// <summary>
        /// Keeps exactly one telemetry event. The new event is stored, then the previous snapshot's
        /// entry is removed from eventCollection and the slot is replaced. Telemetry never counts
        /// against the alert or audit limits.
        /// </summary>
        private void
        AddTelemetryEventLocked(ForwarderEvent forwarderEvent)
        {
            eventCollection[forwarderEvent.seqno] = forwarderEvent;

            if (telemetryEvent.HasValue)
            {
                eventCollection.Remove(telemetryEvent.Value.seqno);
            }
            telemetryEvent = forwarderEvent;
        }

        /// <summary>
        /// The current telemetry snapshot, or null when none is held. It is a struct copy, and its
        /// seqno is the key into eventCollection.
        /// </summary>
        private ForwarderEvent? telemetryEvent;

        /// <summary>
        /// The JSON file read by LoadEvents and fully rewritten by WriteEvents.
        /// </summary>
        private string _eventsFilePath;

        /// <summary>
        /// Process-wide instance, filled lazily by GetInstance.
        /// </summary>
        private static ForwarderEventsQueue? _instance;

        /// <summary>
        /// Host id stamped on new events. It is the count of known hosts, which equals the 1-based
        /// id FindHostIdLocked gives to the most recently added host; with two hosts known it
        /// returns 2.
        /// </summary>
        private uint GetHostId() { return (uint)hostInfoList.Count; }
        
        /// <summary>
        /// Builds an event with its type, timestamp and host id but no sequence number. The number
        /// is assigned later, inside the write lock, by AddAlert, AddAuditLog or AddTelemetryEvent,
        /// so two threads building events at the same time never receive the same number.
        /// </summary>
        private ForwarderEvent CreateForwarderEvent(EventType eventType)
        {
            ForwarderEvent forwarderEvent = new ForwarderEvent();
            forwarderEvent.eventType = eventType;
            // Worked example: if startTickCount was 10,000 and TickCount64 now reads 13,500, the
            // event is stamped 3.5 seconds after startUtcTime.
            forwarderEvent.eventUtcTime = startUtcTime.AddMilliseconds( (ulong)(System.Environment.TickCount64-(long)startTickCount));
            forwarderEvent.eventHostId = GetHostId();
            return forwarderEvent;
        }

        // Is there is an existing alert of specified type?
        private bool
        AlertExistsLocked(EventType eventType)
        {
            // Linear scan over the alert list. An alert number with no entry in eventCollection is
            // treated as not matching.
            foreach (ulong alertSeqNo in alerts)
            {
                ForwarderEvent forwarderEvent;
                if (eventCollection.TryGetValue(alertSeqNo, out forwarderEvent) && (eventType == forwarderEvent.eventType))
                {
                    return true;
                }
            }

            return false;
        }

        // Add 'ALERT_LOG_TRUNCATED' if and only if it is does NOT already exist and there is room for it.
        void AddLogTruncatedAlertIfNeededLocked()
        {
            // We don't want to generate multiple 'ALERT_LOG_TRUNCATED' alerts if one already exists
            if (!AlertExistsLocked(EventType.ALERT_LOG_TRUNCATED))
            {
                // Handle possibility that there is no room in the alert queue. if full, discard the last alert
                if (alerts.Count >= MaxNumberOfAlerts)
                {
                    // Remove the last event from collection
                    eventCollection.Remove(alerts.Last.Value);

                    // Remove the last event from alert queue to make room for the 'LOG_TRUNCATED' alert 
                    alerts.RemoveLast();
                }

                // Built with CreateForwarderEvent, so it carries the current host id and time. Its
                // number is taken directly from nextEventSeqNo because the caller already holds
                // the write lock. The alert is inserted directly after room was made above, so no
                // second eviction pass runs. Unlike AddAlert, this path does not increment the
                // ForwarderAlerts counter.
                var log_truncated_event = CreateAlertLogTruncated();
                // We just discarded an event (or two). 
                // Add LOG_TRUNCATED alert to the alert queue so that we can let the customer know about it
                log_truncated_event.seqno = nextEventSeqNo++;

                eventCollection[log_truncated_event.seqno] = log_truncated_event;

                alerts.AddFirst(log_truncated_event.seqno);
            }
        }

        /// <summary>
        /// Evicts the oldest entry (the tail) of an alert or audit list together with its details.
        /// It then records the loss with a LOG_TRUNCATED alert unless one is already queued. An
        /// empty list is left unchanged. The list is passed by ref, but only its contents change.
        /// </summary>
        private void
        RemoveLastEventLocked(ref LinkedList<ulong> list)
        {
            if (0 < list.Count)
            {
                Log.Logger.Information("Forwarder log truncated");

                // Remove the last event from collection
                eventCollection.Remove(list.Last.Value);

                // Remove the last event from the queueu
                list.RemoveLast();

                AddLogTruncatedAlertIfNeededLocked();
            }
        }

        /// <summary>
        /// Common final step for every public alert method. It counts the alert, then numbers and
        /// stores it under the write lock, and signals the writer only after the lock is released.
        /// </summary>
        private void
        AddAlert(ForwarderEvent forwarderEvent)
        {
            PerformanceCounters.Increment(PerformanceCounters.CounterType.ForwarderAlerts);

            queueLock.EnterWriteLock();
            try
            {
                 // Numbering and insertion share one lock section. If they were done separately, a
                 // second thread could insert a higher number first and break the newest-at-head
                 // order that eviction and discarding depend on.
                 forwarderEvent.seqno = nextEventSeqNo++;
                AddAlertLocked(forwarderEvent);
            }
            finally
            {
                queueLock.ExitWriteLock();
            }

            TriggerEventProcessing();
        }

        /// <summary>
        /// Records a failed assertion as a Diagnostic alert and mirrors it to the log before
        /// queuing it.
        /// </summary>
        public void AddAlertTraceAssert(string functionName, uint lineNumber, string assertClause)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_TRACE_ASSERT);

            AlertDetailsTraceAssert traceAssert = new AlertDetailsTraceAssert();
            traceAssert.FunctionName = functionName;
            traceAssert.LineNumber = lineNumber;
            traceAssert.AssertClause = assertClause;
            Log.Logger.Information($"TraceAssert event: LineNumber={traceAssert.LineNumber}, FunctionName={traceAssert.FunctionName}, AssertClause={traceAssert.AssertClause}");

            forwarderEvent.eventDetails.alertTraceAssert = traceAssert;

            AddAlert(forwarderEvent);
        }

        private ForwarderEvent CreateAlertLogTruncated()
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_LOG_TRUNCATED);

            AlertDetailsLogTruncated logTruncatedEvent = new AlertDetailsLogTruncated { ErrorMessage = "Forwarder event log is truncated" };

            forwarderEvent.eventDetails.alertLogTruncated = logTruncatedEvent;

            return forwarderEvent;
        }

        /// <summary>
        /// Trailing spaces, carriage returns and line feeds are stripped from the message, so
        /// "timeout\r\n" is stored as "timeout"; the other fields are kept as given. errorMessage
        /// must not be null, because TrimEnd is called on it before anything is queued.
        /// </summary>
        public void AddAlertFileUploadFailed(string errorMessage, string uploadUrl, string fileName, ulong fileSize, string fileHash)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_FILE_UPLOAD_FAILED);

            AlertDetailsUploadFailed uploadFailed = new AlertDetailsUploadFailed
            {
                ErrorMessage = errorMessage.TrimEnd(new char[] { ' ', '\r', '\n' }),
                UploadUrl = uploadUrl,
                FileName = fileName,
                FileSize = fileSize,
                Hash = fileHash
            };
            Log.Logger.Information($"FileUploadFailed alert: ErrorMessage={uploadFailed.ErrorMessage}, UploadUrl={uploadFailed.UploadUrl}, FileName={uploadFailed.FileName}, FileSize={uploadFailed.FileSize}, FileHash={uploadFailed.Hash}");

            forwarderEvent.eventDetails.alertUploadFailed = uploadFailed;

            AddAlert(forwarderEvent);
        }

        /// <summary>
        /// Stores the trimmed message as a Diagnostic alert of type RESTART_DUE_CRITICAL_ERROR.
        /// </summary>
        public void AddAlertRestartDueCriticalError(string errorMessage)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_RESTART_DUE_CRITICAL_ERROR);

            AlertDetailsRestartDueCriticalError restartAlert = new AlertDetailsRestartDueCriticalError
            {
                ErrorMessage = errorMessage.TrimEnd(new char[] { ' ', '\r', '\n' })
            };
            Log.Logger.Information("RestartDueCriticalError alert: ErrorMessage="+restartAlert.ErrorMessage);

            forwarderEvent.eventDetails.alertRestartDueCriticalError = restartAlert;

            AddAlert(forwarderEvent);
        }


        /// <summary>
        /// Joins the message and the action id into one string. For example, "Download failed" and
        /// "17" become "Download failed. ActionId=17".
        /// </summary>
        public void AddAlertUpdateFailed(string logMessage, string actionId)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_UPDATE_FAILED);

            AlertDetailsUpdateFailed updateStatus = new AlertDetailsUpdateFailed
            {
                LogMessage = string.Format("{0}. ActionId={1}", logMessage, actionId)
            };
            Log.Logger.Information("UpdateFailed alert: LogMessage="+ updateStatus.LogMessage);

            forwarderEvent.eventDetails.alertUpdateFailed = updateStatus;

            AddAlert(forwarderEvent);
        }
        /// <summary>
        /// The error code is logged in hexadecimal, so 255 appears as 0xff, while the stored alert
        /// keeps the numeric value. Unlike the upload and sightings alerts, the message is not
        /// trimmed.
        /// </summary>
        public void AddAlertRateControlFailed(string errorMessage, uint errorCode)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_RATE_CONTROL_FAILED);

            AlertDetailsRateConlrolFailed fileRateControlFailed = new AlertDetailsRateConlrolFailed
            {
                ErrorMessage = errorMessage,
                ErrorCode = errorCode
            };
            Log.Logger.Information($"RateControlFailed alert: ErrorMessage={fileRateControlFailed.ErrorMessage}, ErrorCode=0x{fileRateControlFailed.ErrorCode:x}");

            forwarderEvent.eventDetails.alertRateConlrolFailed = fileRateControlFailed;

            AddAlert(forwarderEvent);
        }

        /// <summary>
        /// Logged at Error level. Both protocol versions are stored exactly as passed, next to the
        /// error code and description.
        /// </summary>
        public void AddAlertDriverConnectFailed(string errorDescription, uint errorCode, ulong serviceProtocolVersion, ulong driverProtocolVersion)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_DRIVER_CONNECT_FAILED);

            AlertDetailsDriverConnectFailed driverConnectFailed = new AlertDetailsDriverConnectFailed
            {
                ErrorDescription = errorDescription,
                ErrorCode = errorCode,
                ServiceProtocolVersion = serviceProtocolVersion,
                DriverProtocolVersion = driverProtocolVersion
            };
            Log.Logger.Error($"DriverConnectFailed alert: {driverConnectFailed.ErrorDescription} error={driverConnectFailed.ErrorCode}, serviceVer={driverConnectFailed.ServiceProtocolVersion}, driverVer={driverProtocolVersion}");

            forwarderEvent.eventDetails.alertDriverConnectFailed = driverConnectFailed;

            AddAlert(forwarderEvent);
        }

        /// <summary>
        /// enableFailed chooses the log wording, DriverEnableFailed or DriverDisableFailed, and is
        /// stored in the alert so the JSON distinguishes the two cases.
        /// </summary>
        public void AddAlertDriverConfigurationFailed(string errorDescription, bool enableFailed)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_DRIVER_CONFIGURATION_FAILED);

            AlertDetailsDriverConfigurationFailed driverConfigurationFailed = new AlertDetailsDriverConfigurationFailed
            {
                ErrorDescription = errorDescription,
                EnableFailed = enableFailed
            };
            Log.Logger.Error("Driver" + (enableFailed?"Enable":"Disable") + "Failed alert: Error=" + driverConfigurationFailed.ErrorDescription);

            forwarderEvent.eventDetails.alertDriverEnableDisabledFailed = driverConfigurationFailed;

            AddAlert(forwarderEvent);
        }

        /// <summary>
        /// The message is trimmed the same way as for the upload alert; the status code is kept
        /// unchanged.
        /// </summary>
        public void AddAlertDetailsFileSightingsFailed(string errorMessage, uint statusCode)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.ALERT_FILE_SIGHTINGS_FAILED);

            AlertDetailsFileSightingsFailed fileSightingsFailed = new AlertDetailsFileSightingsFailed
            {
                ErrorMessage = errorMessage.TrimEnd(new char[] { ' ', '\r', '\n' }),
                StatusCode = statusCode
            };
            Log.Logger.Information($"FileSightingsFailed alert: StatusCode={fileSightingsFailed.StatusCode}, ErrorMessage={fileSightingsFailed .ErrorMessage}");

            forwarderEvent.eventDetails.alertFileSightingsFailed = fileSightingsFailed;

            AddAlert(forwarderEvent);
        }

        /// <summary>
        /// Audit version of AddAlert: numbering and insertion under one write lock, followed by a
        /// writer signal. Unlike alerts, audit entries do not increment a performance counter.
        /// </summary>
        private void
        AddAuditLog(ForwarderEvent forwarderEvent)
        {
            queueLock.EnterWriteLock();
            try
            {
                forwarderEvent.seqno = nextEventSeqNo++;
                AddAuditLogEventLocked(forwarderEvent);
            }
            finally
            {
                queueLock.ExitWriteLock();
            }

            TriggerEventProcessing();
        }

        /// <summary>
        /// The download URL, hash and version are folded into one Message string, which is the only
        /// detail stored.
        /// </summary>
        public void AddAuditLogUpdateRequested(string downloadUrl, string binarySha256, string Version)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.AUDIT_UPDATE_REQUESTED);

            AuditLogDetails auditLog = new AuditLogDetails { Message = string.Format("UPDATE_REQUESTED: DownloadUrl={0}, BinarySha256={1}, Version={2}", downloadUrl, binarySha256, Version) };

            forwarderEvent.eventDetails.auditLog = auditLog;
            Log.Logger.Information("AuditLog event: Message=" + auditLog.Message);

            AddAuditLog(forwarderEvent);
        }

        /// <summary>
        /// One method covers both directions: the flag chooses the event type as well as the
        /// message text.
        /// </summary>
        public void AddAuditLogSleepMode(bool bEnableSleepMode)
        {
            var forwarderEvent = CreateForwarderEvent(bEnableSleepMode ? EventType.AUDIT_SLEEP_MODE_ENABLED : EventType.AUDIT_SLEEP_MODE_DISABLED);

            AuditLogDetails auditLog = new AuditLogDetails { Message = string.Format("Sleep mode: " + (bEnableSleepMode ? "Enabled" : "Disabled")) };

            forwarderEvent.eventDetails.auditLog = auditLog;
            Log.Logger.Information("AuditLog event: Message=" + auditLog.Message);

            AddAuditLog(forwarderEvent);
        }

        // We call this function when the forwarder is about to to terminate.
        // It allows us to leave audit log in the JSON file to let the user know,
        // when forwarder stopped sending events to the console.
        public void AddAuditLogForwarderUninstalled()
        {
            // Queued like any audit entry, so it reaches the file only when the writer next runs,
            // for example in its final write on shutdown.
            var forwarderEvent = CreateForwarderEvent(EventType.AUDIT_FORWARDER_UNINSTALLED);

            AuditLogDetails auditLog = new AuditLogDetails { Message = string.Format("Forwarder has been uninstalled") };

            forwarderEvent.eventDetails.auditLog = auditLog;
            Log.Logger.Information("AuditLog event: Message=" + auditLog.Message);

            AddAuditLog(forwarderEvent);
        }

        /// <summary>
        /// As in AddAuditLogSleepMode, the flag chooses between AUDIT_DRIVER_ENABLED and
        /// AUDIT_DRIVER_DISABLED.
        /// </summary>
        public void AddAuditDriverState(bool bDriverEnabled)
        {
            var forwarderEvent = CreateForwarderEvent(bDriverEnabled ? EventType.AUDIT_DRIVER_ENABLED : EventType.AUDIT_DRIVER_DISABLED);

            AuditLogDetails auditLog = new AuditLogDetails { Message = string.Format("Driver: " + (bDriverEnabled ? "Enabled" : "Disabled")) };

            forwarderEvent.eventDetails.auditLog = auditLog;
            Log.Logger.Information("AuditLog event: Message=" + auditLog.Message);

            AddAuditLog(forwarderEvent);
        }

        public void AddAuditLogBackscanStarted()
        {
            var forwarderEvent = CreateForwarderEvent(EventType.AUDIT_BACKSCAN_STARTED);

            AuditLogDetails auditLog = new AuditLogDetails { Message = "BACKSCAN_STARTED" };

            forwarderEvent.eventDetails.auditLog = auditLog;
            Log.Logger.Information("AuditLog event: Message=" + auditLog.Message);

            AddAuditLog(forwarderEvent);
        }

        /// <summary>
        /// The counts are embedded in the message text, for example "BACKSCAN_COMPLETED,
        /// FilesFound=1200, InterestingFilesFound=35".
        /// </summary>
        public void AddAuditLogBackscanCompleted(ulong TotalFilesFound, ulong TotalInterestingFilesFound)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.AUDIT_BACKSCAN_COMPLETED);

            AuditLogDetails auditLog = new AuditLogDetails { Message = $"BACKSCAN_COMPLETED, FilesFound={TotalFilesFound}, InterestingFilesFound={TotalInterestingFilesFound}" };

            forwarderEvent.eventDetails.auditLog = auditLog;
            Log.Logger.Information("AuditLog event: Message=" + auditLog.Message);

            AddAuditLog(forwarderEvent);
        }

        /// <summary>
        /// The version parts and action id are appended after the caller's message, for example
        /// "Updated. New version: Major=2, Minor=1, Patch=0, ActionId=9".
        /// </summary>
        public void AddAuditLogUpdateCompleted(uint Major, uint Minor, uint Patch, string logMessage, string actionId)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.AUDIT_UPDATE_COMPLETED);

            AuditLogDetails auditLog = new AuditLogDetails { Message = string.Format("{0}. New version: Major={1}, Minor={2}, Patch={3}, ActionId={4}", logMessage, Major, Minor, Patch, actionId) };

            forwarderEvent.eventDetails.auditLog = auditLog;
            Log.Logger.Information("AuditLog event: Message=" + auditLog.Message);

            AddAuditLog(forwarderEvent);
        }

        /// <summary>
        /// Same lock-then-signal sequence as AddAlert. The event goes into the single telemetry
        /// slot, so each snapshot replaces the previous one.
        /// </summary>
        private void
        AddTelemetryEvent(ForwarderEvent forwarderEvent)
        {
            queueLock.EnterWriteLock();
            try
            {
                forwarderEvent.seqno = nextEventSeqNo++;
                AddTelemetryEventLocked(forwarderEvent);
            }
            finally
            {
                queueLock.ExitWriteLock();
            }

           TriggerEventProcessing();
        }

        /// <summary>
        /// Wraps a counter sample in a TELEMETRY_PERFORMANCE_COUNTERS event. The revision number is
        /// stored as text in the "win:N" form.
        /// </summary>
        public void AddTelemetryPerformanceCounters(
            DateTime samplingStartTime, 
            TelemetryInterval samplingInterval, 
            Dictionary<string, ulong> counters,
            ulong countersRevision)
        {
            var forwarderEvent = CreateForwarderEvent(EventType.TELEMETRY_PERFORMANCE_COUNTERS);

            TelemetryPerformanceCountersDetails telemetryPerformanceCountersDetails = new TelemetryPerformanceCountersDetails
            {
                SamplingStartTime = samplingStartTime,
                SamplingInterval = samplingInterval,
                Counters = counters,
                CountersRevision = CountersRevisionToString(countersRevision)
            };

            forwarderEvent.eventDetails.telemetryPerformanceCounters = telemetryPerformanceCountersDetails;

            // Runs before numbering and outside the lock, using the static snapshot in
            // RecordedCounters.
            RecordedCounters.Update(telemetryPerformanceCountersDetails);

            AddTelemetryEvent(forwarderEvent);
        }

        /// <summary>
        /// Example: revision 42 becomes "win:42"; CountersRevisionFromString turns it back into 42.
        /// </summary>
        private static string
        CountersRevisionToString(ulong countersRevision)
        {
            return $"win:{countersRevision}";
        }

        /// <summary>
        /// Parses the text after the first colon, so "win:42" gives 42. A string without a colon
        /// logs an error and gives 0. A non-numeric part such as "win:x", or a null string, throws
        /// inside the try; the exception is logged and the result is also 0.
        /// </summary>
        private static ulong
        CountersRevisionFromString(string CountersRevision)
        {
            ulong revision = 0;

            try {
                string[] parts = CountersRevision.Split(":");
                if (parts.Length > 1)
                {
                    revision = ulong.Parse(parts[1]);
                }
                else
                {
                    Log.Logger.Error(_moduleName + ": Unexpected format revision string: " + CountersRevision);
                }
            }
            catch (Exception e)
            {
                Log.Logger.Error($"{_moduleName}: Failed to parse. Revision {CountersRevision}. Error: {e.Message}");
            }
            
            return revision;
        }
        /// <summary>
        /// Reports the current telemetry snapshot. When none is held, it returns false with
        /// MinValue, 0 and nulls. The counters come back in a new Dictionary, so the caller can
        /// modify it without touching the stored event.
        /// </summary>
        public bool
        GetTelemetryPerformanceCounters(out DateTime samplingStartTime, out TelemetryInterval? samplingInterval, out ulong countersRevision, out Dictionary<string, ulong>? counters)
        {
            // Read under queueLock, so a writer cannot replace or discard the snapshot meanwhile.
            queueLock.EnterReadLock();
            try
            {
                if (telemetryEvent == null)
                {
                    samplingStartTime = DateTime.MinValue;
                    countersRevision = 0;
                    counters = null;
                    samplingInterval = null;
                    return false;
                }

                // The revision is parsed back from the "win:N" text that CountersRevisionToString
                // produced.
                countersRevision = CountersRevisionFromString(telemetryEvent.Value.eventDetails.telemetryPerformanceCounters.CountersRevision);
                samplingStartTime = telemetryEvent.Value.eventDetails.telemetryPerformanceCounters.SamplingStartTime;
                counters = new Dictionary<string, ulong>(telemetryEvent.Value.eventDetails.telemetryPerformanceCounters.Counters);
                samplingInterval = new TelemetryInterval(telemetryEvent.Value.eventDetails.telemetryPerformanceCounters.SamplingInterval);

                return true;
            }
            finally
            {
                queueLock.ExitReadLock();
            }
        }

        public static ForwarderEventsQueue GetInstance()
        {
            // Two threads may both build a candidate (each loads the file); CompareExchange keeps
            // only the first one stored, so every caller gets the same queue.
            if (_instance == null)
            {
                // The file is events/events.json under the directory returned by
                // SwellCommon.GetAppDataPath.
                string fileName = System.IO.Path.Combine(System.IO.Path.Combine(SwellCommon.GetAppDataPath(), "events"), "events.json");
                System.Threading.Interlocked.CompareExchange(ref _instance, new ForwarderEventsQueue(fileName), null);
            }

            // The field is read after the exchange, so a thread that lost the race returns the
            // stored instance, not its own candidate.
            return _instance;
        }


        /// <summary>
        /// Appends one host's events to eventList in ascending sequence order, because a
        /// SortedDictionary enumerates by key. Returns the largest number added, or 0 if none. The
        /// whole collection is scanned once per host, and types rejected by ToSerializable are
        /// skipped.
        /// </summary>
        private ulong
        SerializeHostEventsLocked(uint eventHostId, List<ForwarderEventAnnotated> eventList)
        {
            ulong largestEventNo = 0;

            foreach (var (seqno, forwarderEvent) in eventCollection)
            {
                if (forwarderEvent.eventHostId == eventHostId)
                {
                    ForwarderEventAnnotated? eventAnnotated;
                    if (forwarderEvent.ToSerializable(out eventAnnotated) && eventAnnotated != null)
                    { 
                        if (eventAnnotated.Seqno > largestEventNo)
                        {
                            largestEventNo = eventAnnotated.Seqno;
                        }

                        eventList.Add(eventAnnotated);
                    }
                }
            }
            
            return largestEventNo;
        }

        // Convert the contacts events data structure to serializable format. Largest event identified in 'seqno' parameters
        public ulong
        Serialize(List<HostEvents> hostEventsList)
        {
            // Builds one HostEvents entry per known host, in hostInfoList order, under a read lock
            // so that Add calls wait until the snapshot is complete. The host id is recomputed
            // from the list position with FindHostIdLocked. A host with no events still gets an
            // entry with an empty list. Returns the largest sequence number written across all
            // hosts, or 0 when there are none.
            ulong largestEventNo = 0;
            queueLock.EnterReadLock();

            try
            {
                foreach (HostInfo hostInfo in hostInfoList)
                {
                    uint hostId;
                    if (FindHostIdLocked(hostInfo, out hostId))
                    {
                        List<ForwarderEventAnnotated> hostEvents = new List<ForwarderEventAnnotated>();

                        // Math.Max across hosts is needed because each host's result only covers
                        // that host's own events.
                        largestEventNo = Math.Max(SerializeHostEventsLocked(hostId, hostEvents), largestEventNo);

                        HostEvents serializableHostEvents = new HostEvents
                        {
                            HostName = hostInfo.HostName,
                            ForwarderVersion = hostInfo.ForwarderVersion,
                            FreeformOS = hostInfo.FreeformOS,
                            EventLog = hostEvents
                        };

                        hostEventsList.Add(serializableHostEvents);

                    }
                }
            }
            finally
            {
                queueLock.ExitReadLock();
            }

            return largestEventNo;
        }

        /// <summary>
        /// Gives the 1-based position of the first entry equal to hostInfo, so with [A, B] host B
        /// has id 2. When nothing matches, it returns false with Count + 1, which is the id the
        /// host would get once appended: looking up C gives 3. It takes no lock itself; its callers
        /// in this class hold queueLock.
        /// </summary>
        public bool 
        FindHostIdLocked(HostInfo hostInfo, out uint hostId)
        {
            uint hostEntryId = 1;

            var enumerator = hostInfoList.GetEnumerator();

            while (enumerator.MoveNext())
            {
                HostInfo entry = enumerator.Current;
                // Equality is whatever == means for HostInfo. If two equal entries existed, the
                // earlier position would win.
                if (entry == hostInfo)
                {
                    hostId = hostEntryId;
                    return true;
                }

                hostEntryId += 1;
            }

            hostId = hostEntryId;
            return false;
        }

        // Add one if and only if we don't already host info matching the host info specified. 
        // In either case return host id
        public uint AddHostInfoLocked(HostInfo hostInfo)
        {
            // After appending, Count is the new host's 1-based id, matching what FindHostIdLocked
            // will return for it later. Only LoadEvents clears the list, so ids stay stable
            // between loads.
            uint hostId;
            if (FindHostIdLocked(hostInfo, out hostId))
            {
                return hostId;
            }

            hostInfoList.Add(hostInfo);

            return (uint)hostInfoList.Count;
        }

        public uint AddHostInfo(HostInfo hostInfo)
        {
            // Public wrapper that takes the write lock because the list can grow. Passing host
            // info equal to an existing entry returns the existing id without adding anything.
            queueLock.EnterWriteLock();
            try
            {
                return AddHostInfoLocked(hostInfo);
            }
            finally
            {
                queueLock.ExitWriteLock();
            }
        }

        private ulong
        DiscardEventsLocked(ulong nextValidEventSeqNo)
        {
            // Drops every held event numbered below nextValidEventSeqNo and returns how many were
            // dropped. Each list has its smallest number at the tail, so popping tails until one
            // reaches the limit removes exactly the accepted range. Example: alerts [9,6], audits
            // [8,5] and a limit of 8 remove 6 and 5, leaving [9] and [8], and return 2.
            ulong eventDiscardedCount = 0;

            // Discard telemetry event iff applicable
            if (telemetryEvent.HasValue && (nextValidEventSeqNo > telemetryEvent.Value.seqno))
            {
                eventCollection.Remove(telemetryEvent.Value.seqno);
                telemetryEvent = default;
                eventDiscardedCount += 1;
            }

            // Discard events from the alert queue, oldest (tail) first, as long as:
            //  - The queue is not empty &&
            //  - The sequence number is larger than the host last accepted event
            while ((0 < alerts.Count) && (nextValidEventSeqNo > alerts.Last.Value))
            {
                eventCollection.Remove(alerts.Last.Value);
                alerts.RemoveLast();
                eventDiscardedCount += 1;
            }

            // Discard events from the audit log, oldest (tail) first, as long as:
            //  - The queue is not empty &&
            //  - The sequence number is larger than the host last accepted event
            while ((0 < auditLogs.Count) && (nextValidEventSeqNo > auditLogs.Last.Value))
            {
                eventCollection.Remove(auditLogs.Last.Value);
                auditLogs.RemoveLast();
                eventDiscardedCount += 1;
            }

            return eventDiscardedCount;
        }

        /// <summary>
        /// Renumbers the held alerts, then the audit entries, consecutively from newNextEventSeqNo,
        /// leaving nextEventSeqNo just past the last one. It then swaps in new lists and a new
        /// dictionary. As a result, every alert gets a lower number than every audit entry,
        /// whatever their earlier interleaving. The telemetry snapshot is dropped rather than
        /// renumbered.
        /// </summary>
        private void
        ResequenceEventsLocked(ulong newNextEventSeqNo)
        {
            nextEventSeqNo = newNextEventSeqNo;
            // The file holds the old numbers, so nothing counts as persisted until it is rewritten.
            lastPersistedEventNo = 0;

            LinkedList<ulong> newAlertCollection = new LinkedList<ulong>();
            LinkedList<ulong> newAuditLogCollection = new LinkedList<ulong>();

            SortedDictionary<ulong, ForwarderEvent> newEventCollection = new SortedDictionary<ulong, ForwarderEvent>();

            foreach (ulong seqNo in alerts.Reverse())
            {
                ForwarderEvent forwarderEvent;

                if(eventCollection.TryGetValue(seqNo, out forwarderEvent))
                {
                    forwarderEvent.seqno = nextEventSeqNo++;
                    newEventCollection[forwarderEvent.seqno] = forwarderEvent;
                    // The old list is walked oldest-first and AddFirst puts each at the head, so
                    // the rebuilt list is still newest at the head: alerts [9,7,4] with a new
                    // start of 1 become 4->1, 7->2, 9->3, and the new list reads [3,2,1].
                    newAlertCollection.AddFirst(forwarderEvent.seqno);
                }
            }

            // Starts after the alert loop, so audit numbers continue where the alerts stopped.
            // Continuing the alert example below, audits [8,5] become 5->4 and 8->5.
            foreach (ulong seqNo in auditLogs.Reverse())
            {
                ForwarderEvent forwarderEvent;

                if (eventCollection.TryGetValue(seqNo, out forwarderEvent))
                {
                    forwarderEvent.seqno = nextEventSeqNo++;
                    newEventCollection[forwarderEvent.seqno] = forwarderEvent;
                    newAuditLogCollection.AddFirst(forwarderEvent.seqno);
                }
            }

            // Note that we don't need to update telemetry event. Last telemetry even belongs to a previous session. 
            // Telemetry events are expected to be rare
            if (telemetryEvent.HasValue)
            {
                eventCollection.Remove(telemetryEvent.Value.seqno);
                telemetryEvent = default;
            }
            // The new collections replace the old ones only after both loops, because the loops
            // still look events up by their old numbers.
            alerts = newAlertCollection;
            auditLogs = newAuditLogCollection;
            eventCollection = newEventCollection;
        }

        // Discard all events that the host accepteded
        public void
        DiscardAcceptedEvents(ulong eventsAccepted, ulong nextValidEventSeqNo)
        {
            // Takes an accepted count and the next valid number. A positive count drops everything
            // below that number. Example: with 3 accepted and a limit of 8, holding 5, 6 and 7
            // drops three, which matches. Holding only 5 and 7 drops two, so a LOG_TRUNCATED alert
            // is added and an error is logged. A zero count drops nothing and renumbers the held
            // events instead. Either way, the writer is signalled afterwards.
            queueLock.EnterWriteLock();
            try
            {
                if (0 < eventsAccepted)
                {
                    ulong eventsDiscarded = DiscardEventsLocked(nextValidEventSeqNo);

                    // Fewer drops than acceptances happen when accepted events had already been
                    // evicted by the size caps. A differing count in either direction adds the
                    // LOG_TRUNCATED alert.
                    if (eventsDiscarded != eventsAccepted)
                    {
                        AddLogTruncatedAlertIfNeededLocked();
                        Log.Logger.Error($"The forwarder's event log has been truncated because the server accepted {eventsAccepted} events, while the forwarder discarded {eventsDiscarded} events");
                    }
                }
                else
                {
                    // With nothing accepted, every held event gets a new number starting at
                    // nextValidEventSeqNo, and lastPersistedEventNo is reset so the file counts as
                    // unwritten.
                    ResequenceEventsLocked(nextValidEventSeqNo);
                    Log.Logger.Information("The forwarder's events have been re-sequenced");
                }
            }
            finally
            {
                queueLock.ExitWriteLock();
            }

            // The worker writes only if IsDirty reports unsaved numbers, so a signal after a pure
            // discard may not lead to a write.
            TriggerEventProcessing();
        }        
        private void
        TriggerEventProcessing()
        {
            // Setting an auto-reset event that is already set has no extra effect. Many quick
            // additions therefore wake the worker once, and its IsDirty loop covers all of them.
            _signalEvents.Set();
        }

        /// <summary>
        /// True when some number was issued after the last one persisted. With lastPersistedEventNo
        /// at 5 and nextEventSeqNo at 6, nothing is pending; a value of 7 means event 6 is unsaved.
        /// Evicted or discarded events still count, since only the two counters are compared.
        /// </summary>
        public bool IsDirty()
        {
            return (nextEventSeqNo > (lastPersistedEventNo + 1));
        }

        private void 
        LoadEvents()
        {
            // Resets every collection and counter, then rebuilds them from the file, all under the
            // write lock. If the events file does not exist, the queue stays empty, and an empty
            // array is logged as an error. Any exception while reading or parsing is logged, and
            // whatever was loaded before it stays in place. Hosts whose event_log is empty are
            // skipped, so they receive no host id.
            queueLock.EnterWriteLock();
            try {
                // Resetting first means a reload never mixes with earlier state, and numbering
                // starts over at 1 when the file holds no events.
                nextEventSeqNo = 1;
                lastPersistedEventNo = 0;
                alerts.Clear();
                auditLogs.Clear();
                telemetryEvent = null;
                eventCollection.Clear();
                hostInfoList.Clear();

                if (!File.Exists(_eventsFilePath))
                {
                    Log.Logger.Verbose(_moduleName + ": Events file not found");
                    return;
                }

                // Opened read-only, and the whole file is read into memory before parsing.
                using (var fs = new FileStream(_eventsFilePath, FileMode.Open, FileAccess.Read))
                using (StreamReader sr = new StreamReader(fs))
                {
                    // Read to the end
                    string jsonString = sr.ReadToEnd();

                    // The file is a JSON array of HostEvents, one per host, in the form
                    // WriteEvents produces.
                    List<HostEvents>? serializableHostEventsList = JsonSerializer.Deserialize<List<HostEvents>>(jsonString);

                    if(serializableHostEventsList.Count == 0)
                    {
                        Log.Logger.Error(_moduleName + ": Could not find any events");
                        return;
                    }

                    foreach(var serializableEntry in serializableHostEventsList)
                    {
                        if( 0 < serializableEntry.EventLog.Count)
                        {
                            LoadHostEventsLocked(serializableEntry);
                            
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Logger.Error(_moduleName + ": Failed to load events. Error: " + e.Message);
            }
            finally
            {
                queueLock.ExitWriteLock();
            }
        }

        // Load all host event's under lock
        private void
        LoadHostEventsLocked(HostEvents host)
        {
            // Registers the host first so that each of its events is tagged with that host's id,
            // then loads the events in file order.
            uint hostId = LoadHostLocked(host.HostName, host.ForwarderVersion, host.FreeformOS);

            foreach (var eventAnnotated in host.EventLog)
            {
                LoadEventLocked(hostId, eventAnnotated);
            }
        }

        // Load host info under lock
        private uint
        LoadHostLocked(string hostName, ForwarderVersion forwarderVersion, string freeformOS)
        {
            // Duplicate host entries in the file collapse to one id through AddHostInfoLocked.
            var hostInfo = new HostInfo
            {
                ForwarderVersion = forwarderVersion,
                FreeformOS = freeformOS,
                HostName = hostName
            };

            return AddHostInfoLocked(hostInfo);
        }

        // Load single host event under lock
        private void
        LoadEventLocked(uint hostId, ForwarderEventAnnotated eventAnnotated)
        {
            // Rebuilds one event and files it by type through the same Locked add methods used at
            // run time, so the size caps and eviction also apply while loading. It then moves
            // nextEventSeqNo past the event and raises lastPersistedEventNo to it, logging an
            // error if the number is not above either one. WriteEvents emits each host's events in
            // ascending order, which matches these checks.
            ForwarderEvent forwarderEvent;

            if (!ForwarderEvent.FromSerializable(hostId, eventAnnotated, out forwarderEvent))
            {
                // A rejected event is skipped entirely, leaving both counters unchanged.
                Log.Logger.Error($"{_moduleName}: Failed to load event: Seqno: {eventAnnotated.Seqno}, Type: {eventAnnotated.Type}, Kind: {eventAnnotated.Kind}, Level: {eventAnnotated.Level}");
                return;
            }

            switch (forwarderEvent.eventType)
            {
                case EventType.ALERT_FILE_UPLOAD_FAILED:
                case EventType.ALERT_TRACE_ASSERT:
                case EventType.ALERT_LOG_TRUNCATED:
                case EventType.ALERT_FILE_SIGHTINGS_FAILED:
                case EventType.ALERT_UPDATE_FAILED:
                case EventType.ALERT_RESTART_DUE_CRITICAL_ERROR:
                case EventType.ALERT_DRIVER_CONNECT_FAILED:
                case EventType.ALERT_DRIVER_CONFIGURATION_FAILED:
                case EventType.ALERT_RATE_CONTROL_FAILED:
                    // Loaded alerts arrive oldest first, so AddFirst leaves the newest at the
                    // head, just as at run time.
                    AddAlertLocked(forwarderEvent);
                    break;

                case EventType.AUDIT_UPDATE_REQUESTED:
                case EventType.AUDIT_BACKSCAN_STARTED:
                case EventType.AUDIT_BACKSCAN_COMPLETED:
                case EventType.AUDIT_SLEEP_MODE_ENABLED:
                case EventType.AUDIT_UPDATE_COMPLETED:
                case EventType.AUDIT_DRIVER_ENABLED:
                case EventType.AUDIT_DRIVER_DISABLED:
                case EventType.AUDIT_SLEEP_MODE_DISABLED:
                case EventType.AUDIT_FORWARDER_UNINSTALLED:
                    AddAuditLogEventLocked(forwarderEvent);
                    break;

                case EventType.TELEMETRY_PERFORMANCE_COUNTERS:
                    AddTelemetryEventLocked(forwarderEvent);
                    break;
                default:
                    Log.Logger.Error($"{_moduleName}: Unknown event type: {eventAnnotated.Type}");
                    break;
            }

            // Sanity. Check event field monotonicity

            if (nextEventSeqNo <= forwarderEvent.seqno)
            {
                // Example: loading numbers 4 and then 9 leaves nextEventSeqNo at 10 and
                // lastPersistedEventNo at 9. The next new event is therefore numbered 10, and
                // IsDirty stays false until it is added.
                nextEventSeqNo = forwarderEvent.seqno + 1;
            }
            else
            {
                Log.Logger.Error($"{_moduleName}: Unexpected event seqno: {forwarderEvent.seqno}. Next event seqno: {nextEventSeqNo}");
            }

            if (lastPersistedEventNo < forwarderEvent.seqno)
            {
                lastPersistedEventNo = forwarderEvent.seqno;
            }
            else
            {
                Log.Logger.Error($"{_moduleName}: Unexpected event seqno: {forwarderEvent.seqno}. Last persisted event seqno: {lastPersistedEventNo}");
            }
        }


        /// <summary>
        /// Snapshots the queue through Serialize and overwrites the whole file, creating its
        /// directory if needed. Nothing is written while no host is known, because there is then no
        /// entry at all. After a write, lastPersistedEventNo takes the larger of the highest number
        /// written and the highest number issued before the snapshot, so IsDirty becomes false even
        /// when the newest events were evicted or discarded. Errors are logged and leave
        /// lastPersistedEventNo unchanged.
        /// </summary>
        private void 
        WriteEvents()
        {
            try
            {
                List<HostEvents> hostEventsList = new List<HostEvents>();

                // Every number handed out before the snapshot is in it or already discarded, so
                // the file holds the queue up to this one even when the queue is empty.
                ulong lastEventNo = nextEventSeqNo - 1;

                // Create write only serializable object, up to and including the last sequence number
                ulong largestEventNo = Serialize(hostEventsList);

                if (0 < hostEventsList.Count)
                {
                    string? parentDirectory = System.IO.Path.GetDirectoryName(_eventsFilePath);

                    DirectoryInfo directory = new DirectoryInfo(parentDirectory);

                    // create the directory if it doesn't exist
                    if (!directory.Exists)
                    {
                        Directory.CreateDirectory(parentDirectory);
                    }

                    // Serialize all the way up until the last sequence number
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    // The whole JSON text is built in memory before the file is opened, so a
                    // serialization failure leaves the existing file untouched.
                    string jsonString = JsonSerializer.Serialize(hostEventsList, options);

                    // FileMode.Create truncates an existing file, and FileShare.ReadWrite lets
                    // other handles keep the file open while it is replaced.
                    using (StreamWriter sw = new StreamWriter(_eventsFilePath, new FileStreamOptions { Access = FileAccess.Write, Mode = FileMode.Create, Share = FileShare.ReadWrite }))
                    {
                        sw.Write(jsonString);
                    }

                    // Remember the last event we persisted, so that we can compare the boundaries
                    lastPersistedEventNo = Math.Max(largestEventNo, lastEventNo);
                }
            }
            catch (Exception e)
            {
                Log.Logger.Error(_moduleName + ": Failed to write events. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Takes a fresh counter sample from PerformanceCounters and queues it on the shared
        /// instance from GetInstance, but only when GetCounters reports success. The worker calls
        /// this once while stopping, so the final write includes a current snapshot.
        /// </summary>
        public static void
        AddTelemetryPerformanceCounters()
        {
            ulong countersRevision = 0;
            Dictionary<string, ulong> sightingsCounters = new Dictionary<string, ulong>();

            DateTime samplingStartTime;
            if (PerformanceCounters.GetCounters(false, sightingsCounters, out countersRevision, out samplingStartTime))
            {
                TelemetryInterval samplingInterval = new TelemetryInterval(countersRevision, 0);
                ForwarderEventsQueue.GetInstance().AddTelemetryPerformanceCounters(samplingStartTime, samplingInterval, sightingsCounters, PerformanceCounters.CountersRevision);
            }
        }

        /// <summary>
        /// Starts the background writer bound to this queue's signal. The returned task completes
        /// when the worker has stopped and made its final write.
        /// </summary>
        public async Task CreateWorker(CancellationToken cancellationToken, int eventWriterDelayIntervalSec)
        {
            await EventWriter.CreateWorker(this, _signalEvents, cancellationToken, eventWriterDelayIntervalSec);
        }

        // Event Writer
        class EventWriter
        {
            /// <summary>
            /// This is the same AsyncAutoResetEvent instance as the queue's _signalEvents, so each
            /// Set from TriggerEventProcessing releases one wait here.
            /// </summary>
            private readonly AsyncAutoResetEvent _signalWrite;
            private readonly string _moduleName = "EventWriter";
            private CancellationToken _cancellationToken;
            private ForwarderEventsQueue _eventQueue;

            /// <summary>
            /// Pause before each write, in seconds. Events that arrive during the pause are
            /// included in the same write.
            /// </summary>
            private int _eventWriterDelayIntervalSec;

            private EventWriter(ForwarderEventsQueue eventQueue, AsyncAutoResetEvent signalEvents, CancellationToken cancellationToken, int eventWriterDelayIntervalSec)
            {
                _cancellationToken = cancellationToken;
                _signalWrite = signalEvents;
                _eventQueue = eventQueue;
                _eventWriterDelayIntervalSec = eventWriterDelayIntervalSec;
            }
            /// <summary>
            /// Task.Run unwraps the async Worker, so awaiting it waits for the whole loop, not just
            /// its start. If the token is already cancelled, Task.Run does not start the worker,
            /// and the await throws.
            /// </summary>
            private async Task<EventWriter> Init()
            {
                // Run the worker that persists events on a background task
                await Task.Run(() => Worker(), _cancellationToken);
                return this;
            }

            // Worker task for asynchronously saving events
            public async Task Worker()
            {
                // Waits for a signal, then keeps writing while IsDirty reports unsaved numbers,
                // pausing before each write. Because the reset event stays set if it is signalled
                // while no one is waiting, an event added during a write causes another pass.
                // Cancellation surfaces as OperationCanceledException from the wait or the delay.
                // After that, one last telemetry snapshot is queued and written whatever the
                // state.
                Log.Logger.Information(_moduleName + ": Worker starting");

                try
                {
                    // Continuously check if there is work to do
                    while (!_cancellationToken.IsCancellationRequested)
                    {
                        // Wait for signal to write events
                        await _signalWrite.WaitAsync(_cancellationToken);

                        // Continuously write events until we reach the end
                        while (_eventQueue.IsDirty())
                        {
                            // wait till the file handle is release
                            await Task.Delay(TimeSpan.FromSeconds(_eventWriterDelayIntervalSec), _cancellationToken);

                            // Check before write (if the operation was cancelled while waiting, we don't want to write)
                            if (!_cancellationToken.IsCancellationRequested)
                            {
                                _eventQueue.WriteEvents();
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Logger.Debug(_moduleName + ": Operation was cancelled");
                }

                // add one final telemetry snapshot
                ForwarderEventsQueue.AddTelemetryPerformanceCounters();

                // write one final time
                _eventQueue.WriteEvents();

                Log.Logger.Information(_moduleName + ": Worker stopping");
            }

            /// <summary>
            /// Factory that pairs a new writer with the queue and its signal. The returned task is
            /// the running worker.
            /// </summary>
            public static Task CreateWorker(ForwarderEventsQueue eventQueue, AsyncAutoResetEvent signalEvents, CancellationToken cancellationToken, int eventWriterDelayIntervalSec)
            {
                EventWriter instance = new EventWriter(eventQueue, signalEvents, cancellationToken, eventWriterDelayIntervalSec);

                // Start a task that allows us to wait asynchronously
                return instance.Init();
            }
        }

        // Host event structure used for serializing events to json
        public class HostEvents
        {
            /// <summary>
            /// The JSON property names are fixed by these attributes, so renaming the C# properties
            /// does not change the file format. Changing the names here would make existing files
            /// load with those properties absent.
            /// </summary>
            [JsonPropertyName("hostname")]
            public string HostName { get; set; }

            [JsonPropertyName("forwarder_version")]
            public ForwarderVersion ForwarderVersion { get; set; }

            [JsonPropertyName("freeform_os")]
            public string FreeformOS { get; set; }

            /// <summary>
            /// When written by SerializeHostEventsLocked, the events appear in ascending sequence
            /// order.
            /// </summary>
            [JsonPropertyName("event_log")]
            public List<ForwarderEventAnnotated> EventLog { get; set; }
        }

        // Union of the details of all event types
        [StructLayout(LayoutKind.Explicit)]
        struct ForwarderEventDetail
        {
            /// <summary>
            /// Every member sits at offset 0, so they all share one slot. Only the member matching
            /// the event's type holds a meaningful value, and writing one member overwrites the
            /// others. ToSerializable, FromSerializable and the public Add methods each read or
            /// write only the member chosen by eventType.
            /// </summary>
            [FieldOffset(0)]
            public AlertDetailsTraceAssert alertTraceAssert;
            [FieldOffset(0)]
            public AlertDetailsUploadFailed alertUploadFailed;
            [FieldOffset(0)]
            public AlertDetailsLogTruncated alertLogTruncated;
            [FieldOffset(0)]
            public AuditLogDetails auditLog;
            [FieldOffset(0)]
            public TelemetryPerformanceCountersDetails telemetryPerformanceCounters;
            [FieldOffset(0)]
            public AlertDetailsFileSightingsFailed alertFileSightingsFailed;
            [FieldOffset(0)]
            public AlertDetailsUpdateFailed alertUpdateFailed;
            [FieldOffset(0)]
            public AlertDetailsRestartDueCriticalError alertRestartDueCriticalError;
            [FieldOffset(0)]
            public AlertDetailsDriverConnectFailed alertDriverConnectFailed;
            [FieldOffset(0)]
            public AlertDetailsDriverConfigurationFailed alertDriverEnableDisabledFailed;
            [FieldOffset(0)]
            public AlertDetailsRateConlrolFailed alertRateConlrolFailed;
        }
    }
}
