namespace QuameDor.EventLog;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System;

/// <summary>
/// Equality and hashing ignore case on Type and FilePath and leave out Timestamp. Both properties
/// must be non-null, or these methods throw.
/// </summary>
public class Event
{
    public string Type { get; set; }
    public string FilePath { get; set; }
    public DateTime Timestamp { get; set; }

    public Event()
    {
        // Type is left null by this constructor, so it must be set before Equals or GetHashCode is
        // called.
        FilePath = "";
        Timestamp = DateTime.Now;
    }

    public override bool Equals(object obj)
    {
        if (obj == null || GetType() != obj.GetType())
        {
            return false;
        }

        Event eventToCompare = (Event) obj;
        return (this.Type.ToLower().Equals(eventToCompare.Type.ToLower())
            && (this.FilePath.ToLower().Equals(eventToCompare.FilePath.ToLower())));
    }

    public override int GetHashCode()
    {
        return this.Type.ToLower().GetHashCode() ^ this.FilePath.ToLower().GetHashCode();
    }
}

/// <summary>
/// Process-wide singleton holding lists of events keyed by type. It is created with ProcessStart
/// and ImageLoad keys.
/// </summary>
public class EventLog
{
    private static EventLog _instance = null;
    private static readonly object padlock = new object();
    private static readonly object stateLock = new object();

    public ConcurrentDictionary<string, List<Event>> eventLog = new ConcurrentDictionary<string, List<Event>>();

    private EventLog()
    {
       eventLog.TryAdd("ProcessStart", new List<Event>());
       eventLog.TryAdd("ImageLoad", new List<Event>());
    }

    public static EventLog Instance
    {
        get
        {
            lock (padlock)
            {
                if(_instance == null)
                {
                    _instance = new EventLog();
                }
                return _instance;
            }
        }
    }

    /// <summary>
    /// Busy-waits with no timeout until an event with the same FilePath, compared case-sensitively,
    /// shows up in the list for e.Type. A type not seen yet gets its list here. Each pass reads a
    /// copy taken under the list's lock, which EventLogWriter.AddEvent holds while adding.
    /// </summary>
    public void WaitForEvent(Event e)
    {
        List<Event> eventList = eventLog.GetOrAdd(e.Type, _ => new List<Event>());
        bool foundEvent = false;

        while(!foundEvent)
        {
            List<Event> events;
            lock (eventList)
            {
                events = new List<Event>(eventList);
            }
            foreach(Event evt in events)
            {
                if(evt.FilePath == e.FilePath)
                {
                    foundEvent = true;
                    break;
                }
            }
        }
    }
}
