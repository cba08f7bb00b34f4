using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// Where a downloaded file came from, as its zone identifier stream tells. Records compare by
    /// value, so == tells whether the origin changed.
    /// </summary>
    public record FileOrigin
    {
        public record WebOrigin
        {
            [JsonPropertyName("zone_id")]
            public uint ZoneId { get; set; }

            [JsonPropertyName("referrer_url")]
            public string ReferrerUrl { get; set; }

            [JsonPropertyName("host_url")]
            public string HostUrl { get; set; }
        }

        [JsonPropertyName("web")]
        public WebOrigin Web { get; set; }
    }
}
