using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// The asset's policy as the server sends it. A new policy has empty lists and realtime
    /// scanning off until the server turns it on.
    /// </summary>
    public partial class AssetPolicy
    {
        /// <summary>
        /// The numbers are stored under InstallationMode, so they must stay fixed.
        /// </summary>
        public enum ForwarderMode
        {
            UNSPECIFIED = 0,
            PASSIVE = 1,
            ACTIVE = 2
        }

        [JsonPropertyName("environment_id")]
        public string EnvironmentId { get; set; }

        [JsonPropertyName("realtime_scan_enabled")]
        public bool RealtimeScanEnabled { get; set; }

        [JsonPropertyName("installation_mode")]
        public ForwarderMode InstallationMode { get; set; }

        [JsonPropertyName("forwarder_overrides")]
        public List<ForwarderOverride> Overrides { get; set; } = new();

        [JsonPropertyName("realtime_exclusions")]
        public List<string> RealtimeExclusions { get; set; } = new();

        [JsonPropertyName("backscan_exclusions")]
        public List<string> BackscanExclusions { get; set; } = new();

        [JsonPropertyName("extensions")]
        public List<string> Extensions { get; set; } = new();

        /// <summary>
        /// Gives the value of the first override of that type; on a miss returns false and 0.
        /// </summary>
        public bool GetOverride(ForwarderOverrideType type, out int value)
        {
            foreach (var entry in Overrides)
            {
                if (entry.Type == type)
                {
                    value = entry.Value;
                    return true;
                }
            }

            value = 0;
            return false;
        }
    }
}
