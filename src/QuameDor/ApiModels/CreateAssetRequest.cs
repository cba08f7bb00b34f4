using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// Body of the asset registration request.
    /// </summary>
    public class CreateAssetRequest
    {
        [JsonPropertyName("label")]
        public string Label { get; set; }

        [JsonPropertyName("env_id")]
        public EnvironmentId EnvId { get; set; }
    }
}
