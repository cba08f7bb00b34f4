/*
 * A mutable data holder for one file: two names, identifier bytes, a source value and a known-type
 * flag.
 */
namespace QuameDor
{
    public class FileElement
    {
        public string SourceFilename { get; set; }
        public string Filename { get; set; }
        public byte[] FileIdentifier { get; set; }
        public FileElementSource Source { get; set; }
        public bool IsKnownFileType { get; set; }
    }
}
