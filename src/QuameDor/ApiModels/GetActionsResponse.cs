using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// The actions the server has queued for this asset.
    /// </summary>
    public class GetActionsResponse
    {
        [JsonPropertyName("actions")]
        public List<ForwarderAction> Actions { get; set; }
    }
}
