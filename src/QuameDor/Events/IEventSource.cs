namespace QuameDor.Events;

/// <summary>
/// A bus consumer that queries the server on request; Token cancels its queries.
/// </summary>
public interface IEventSource
{
    CancellationToken Token { get; set; }
}
