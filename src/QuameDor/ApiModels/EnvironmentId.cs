using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// The environment the asset registers into.
    /// </summary>
    public class EnvironmentId
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }
    }
}
