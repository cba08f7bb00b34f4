using QuameDor.ApiModels;

namespace QuameDor.Events;

/// <summary>
/// The server's policy, to be applied.
/// </summary>
public class PolicyEvent : IEvent
{
    public AssetPolicy Policy { get; set; }

    public int GetEventId()
    {
        return (int)EventID.POLICY_EVENT;
    }
}
