namespace QuameDor.Events;

/// <summary>
/// Asks for the policy to be fetched from the server.
/// </summary>
public class PolicyRequestEvent : IEvent
{
    public int GetEventId()
    {
        return (int)EventID.POLICY_REQUEST_EVENT;
    }
}
