using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// A file's identifiers; the "sha256" key holds its hash.
    /// </summary>
    public class ExpectedAttributes
    {
        [JsonPropertyName("identifiers")]
        public List<Dictionary<string, string>> Identifiers { get; set; }
    }
}
