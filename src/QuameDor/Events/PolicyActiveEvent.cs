namespace QuameDor.Events;

/// <summary>
/// Tells that a policy has been applied.
/// </summary>
public class PolicyActiveEvent : IEvent
{
    public int GetEventId()
    {
        return (int)EventID.POLICY_ACTIVE_EVENT;
    }
}
