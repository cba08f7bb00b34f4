namespace QuameDor.ApiModels
{
    /// <summary>
    /// A file as reported to the server: a FileRecord, filled from the server's action when one is
    /// given.
    /// </summary>
    public class FileDescriptor : FileRecord
    {
        public FileDescriptor(FileAction fileAction)
        {
            if (fileAction != null)
            {
                FilePath = fileAction.FilePath;
                ExpectedAttributes = fileAction.ExpectedAttributes;
                FileOriginDetails = fileAction.FileOriginDetails;
            }
        }
    }
}
