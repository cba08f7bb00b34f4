namespace QuameDor.EventLog;

/// <summary>
/// Records bus and ETW events into EventLog.Instance while its state is STARTED. DI creates the
/// one object; Instance hands back that same object.
/// </summary>
public class EventLogWriter
{
    private static EventLogWriter _instance = null;
    private static readonly object padlock = new object();

    public LogWriterState LogWriterState { get; set; } = LogWriterState.STOPPED;

    public EventLogWriter()
    {
        lock (padlock)
        {
            _instance ??= this;
        }
    }

    public static EventLogWriter Instance
    {
        get
        {
            lock (padlock)
            {
                return _instance ??= new EventLogWriter();
            }
        }
    }

    public void AddEvent(Event e)
    {
        if (LogWriterState != LogWriterState.STARTED)
        {
            return;
        }

        var events = EventLog.Instance.eventLog.GetOrAdd(e.Type, _ => new List<Event>());
        lock (events)
        {
            events.Add(e);
        }
    }
}
