namespace QuameDor.ApiModels
{
    /// <summary>
    /// A file seen on the host. Only Create sightings with a sha256 make a store record; any other
    /// context replaces or drops the record held for that path.
    /// </summary>
    public class FileSightingEvent
    {
        public static readonly string Create = "create";

        public string SightingContext { get; set; }

        public FileDescriptor FileDescriptor { get; set; }
    }
}
