namespace QuameDor.ApiModels
{
    /// <summary>
    /// A file as reported to the server.
    /// </summary>
    public class FileDescriptor : FileRecord
    {
    }
}
