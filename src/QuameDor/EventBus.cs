/*
 * Producers queue events through DispatchEvent into a bounded channel of 100, and a single
 * background loop started by Run takes them out one at a time. Each event goes to every consumer
 * listed for its id, and its name is then recorded in the event log. Consumers are kept in a map
 * from event id to list, filled by InitializeConsumers and RegisterConsumer.
 */
using System.Threading.Channels;
using Serilog;
using QuameDor.EventConsumers;
using QuameDor.EventLog;
using QuameDor.Events;
using Configuration = QuameDor.Configuration;

namespace QuameDor;

public class EventBus
{
    private static readonly string _moduleName = "EventBus";

    readonly private Channel<IEvent> eventChannel;
    private readonly EventLogWriter _logWriter;

    public Dictionary<int, List<IEventConsumer>> EventConsumersMap;

    private static readonly object padlock = new();

    public EventBus(EventLogWriter eventLogWriter)
    {
        EventConsumersMap = new Dictionary<int, List<IEventConsumer>>();
        _logWriter = eventLogWriter;
        // SingleReader matches the one ExecuteAsync loop, and Wait makes DispatchEvent pause when
        // 100 events are queued rather than drop any.
        eventChannel = System.Threading.Channels.Channel.CreateBounded<IEvent>(
            new BoundedChannelOptions(100)
            {
                AllowSynchronousContinuations = false,
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            }
        );
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException on a duplicate key, so a second call, or an earlier
    /// RegisterConsumer for one of these ids, fails here.
    /// </summary>
    public void InitializeConsumers(Configuration configuration, CancellationToken cancellationToken)
    {
        EventConsumersMap.Add(
            (int)EventID.POLICY_EVENT,
            new List<IEventConsumer> { new PolicyEventConsumer(this, configuration, cancellationToken) });
        EventConsumersMap.Add((int)EventID.POLICY_ACTIVE_EVENT,
            new List<IEventConsumer> { new PolicyActiveEventConsumer() });
        EventConsumersMap.Add((int)EventID.LOG_COLLECTION_UPLOADED_EVENT,
            new List<IEventConsumer> { new LogCollectionUploadedEventConsumer() });
    }

    public void RegisterConsumer(IEventConsumer consumer, int eventID)
    {
        Log.Logger.Verbose(
            $"Registering {consumer} for event {eventID}");

        // An existing list is appended to, so registering a second consumer for POLICY_EVENT after
        // InitializeConsumers leaves two consumers under that id.
        var foundValue = EventConsumersMap.TryGetValue(eventID, out var consumers);
        if (foundValue)
        {
            consumers.Add(consumer);
        }
        else
        {
            consumers = new List<IEventConsumer> { consumer };
            EventConsumersMap.Add(eventID, consumers);
        }
    }

    public bool DispatchEventInternal(IEvent dispatchedEvent)
    {
        if (EventConsumersMap.ContainsKey(dispatchedEvent.GetEventId()))
        {
            Log.Logger.Verbose($"{_moduleName}: Dispatching event {dispatchedEvent}");

            // Consumers run synchronously in list order; if one throws, later ones are skipped, no
            // log entry is written, and ExecuteAsync catches the exception.
            EventConsumersMap[dispatchedEvent.GetEventId()].ForEach(x => { x.Receive(dispatchedEvent); });

            // Add the event to the event log
            _logWriter.AddEvent(new QuameDor.EventLog.Event()
            {
                Type = ConvertEventIdToString(dispatchedEvent.GetEventId()),
            });

            return true;
        }

        // Events with no consumers are neither delivered nor logged.
        Log.Logger.Warning($"Can't find consumer for {dispatchedEvent}");
        return false;
    }

    // Event ID to event name string
    public static string ConvertEventIdToString(int eventID)
    {
        // An id missing from the map throws KeyNotFoundException; during dispatch this happens
        // after the consumers have already run.
        return EventMap.ID_TO_NAME[eventID];
    }

    public async Task DispatchEvent(IEvent dispatchedEvent)
    {
        await eventChannel.Writer.WriteAsync(dispatchedEvent);
    }

    public async Task ExecuteAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // On cancellation ReadAsync throws OperationCanceledException, and the while check
                // then ends the loop.
                var outEvent = await eventChannel.Reader.ReadAsync(token);
                DispatchEventInternal(outEvent);
            }
            catch (OperationCanceledException)
            {
                Log.Logger.Information(_moduleName + ": Operation cancelled.");
            }
            catch (Exception e)
            {
                // A failed dispatch of one event does not end the loop for the events after it.
                Log.Logger.Error($"{_moduleName}: Failed to dispatch event: {e.Message}");
            }
        }
    }

    public async Task Run(CancellationToken token)
    {
        // If the token is already cancelled, Task.Run does not start the loop and awaiting it
        // throws.
        await Task.Run(async () => { await ExecuteAsync(token); }, token);
    }
}
