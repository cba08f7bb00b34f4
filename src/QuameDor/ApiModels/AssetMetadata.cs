using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// What the asset reports about itself to the metadata API.
    /// </summary>
    public class AssetMetadata
    {
        [JsonPropertyName("forwarder_version")]
        public ForwarderVersion ForwarderVersion { get; set; }

        [JsonPropertyName("dns_hostname")]
        public string DnsHostname { get; set; }

        [JsonPropertyName("windows_description")]
        public string WindowsDescription { get; set; }

        [JsonPropertyName("windows_type")]
        public WindowsType WindowsType { get; set; }

        /// <summary>
        /// PASSIVE while sleep mode holds every subsystem off, ACTIVE otherwise.
        /// </summary>
        [JsonPropertyName("forwarder_mode")]
        public AssetPolicy.ForwarderMode ForwarderMode { get; set; }
    }
}
