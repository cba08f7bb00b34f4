namespace QuameDor.Events;

/// <summary>
/// Tells that the log collection zip has been uploaded.
/// </summary>
public class LogCollectionUploadedEvent : IEvent
{
    public int GetEventId()
    {
        return (int)EventID.LOG_COLLECTION_UPLOADED_EVENT;
    }
}
