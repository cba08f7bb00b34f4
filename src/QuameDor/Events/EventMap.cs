namespace QuameDor.Events;

/// <summary>
/// Names every EventID for the event log; the bus fails on an id missing here.
/// </summary>
public static class EventMap
{
    public static readonly IReadOnlyDictionary<int, string> ID_TO_NAME =
        Enum.GetValues<EventID>().ToDictionary(id => (int)id, id => id.ToString());
}
