namespace QuameDor.Events;

/// <summary>
/// Asks for the server's queued actions to be fetched and run.
/// </summary>
public class ActionRequestEvent : IEvent
{
    public int GetEventId()
    {
        return (int)EventID.ACTION_REQUEST_EVENT;
    }
}
