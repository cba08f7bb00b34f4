using QuameDor.ApiModels;

namespace QuameDor
{
    /// <summary>
    /// A hashed file on its way to the ApiWorker, which sights it to the server as a create event.
    /// </summary>
    public class HashElement
    {
        public string Filename { get; set; }
        public string Sha256 { get; set; }
        public FileOrigin FileOrigin { get; set; }
    }
}
