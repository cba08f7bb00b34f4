using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// Answer to the registration request; Id.Id is the new asset's id.
    /// </summary>
    public class CreateAssetResponse
    {
        public class AssetIdentifier
        {
            [JsonPropertyName("id")]
            public string Id { get; set; }
        }

        [JsonPropertyName("id")]
        public AssetIdentifier Id { get; set; }
    }
}
