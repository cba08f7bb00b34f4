using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// One queued action; exactly one of its parts is set and names the kind of action.
    /// </summary>
    public class ForwarderAction
    {
        public class UpdateDetails
        {
            [JsonPropertyName("version")]
            public ForwarderVersion Version { get; set; }

            [JsonPropertyName("build_number")]
            public uint BuildNumber { get; set; }

            [JsonPropertyName("download_url")]
            public string DownloadUrl { get; set; }

            [JsonPropertyName("binary_sha256")]
            public string BinarySha256 { get; set; }
        }

        public class LogDetails
        {
            [JsonPropertyName("upload_url")]
            public string UploadUrl { get; set; }

            /// <summary>
            /// Form fields sent ahead of the file in the upload.
            /// </summary>
            [JsonPropertyName("fields")]
            public Dictionary<string, string> Fields { get; set; }
        }

        public class SleepDetails
        {
        }

        public class WakeDetails
        {
            /// <summary>
            /// Applied at once when present; otherwise the policy is requested.
            /// </summary>
            [JsonPropertyName("policy")]
            public AssetPolicy Policy { get; set; }
        }

        public class ScanDetails
        {
        }

        /// <summary>
        /// Actions are handled in ascending id order. A number, or a string holding one.
        /// </summary>
        [JsonPropertyName("id")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public long Id { get; set; }

        [JsonPropertyName("update")]
        public UpdateDetails Update { get; set; }

        [JsonPropertyName("log")]
        public LogDetails Log { get; set; }

        [JsonPropertyName("sleep")]
        public SleepDetails Sleep { get; set; }

        [JsonPropertyName("wake")]
        public WakeDetails Wake { get; set; }

        [JsonPropertyName("scan")]
        public ScanDetails Scan { get; set; }
    }
}
