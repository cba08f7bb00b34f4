using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// The server's answer for one reported file. Action holds a name of ApiModels.Action
    /// ("UPLOAD" asks for the file, with Fields and UploadUrl for the upload).
    /// </summary>
    public class FileAction
    {
        [JsonPropertyName("file_path")]
        public string FilePath { get; set; }

        [JsonPropertyName("action")]
        public string Action { get; set; }

        [JsonPropertyName("fields")]
        public Dictionary<string, string> Fields { get; set; }

        [JsonPropertyName("upload_url")]
        public string UploadUrl { get; set; }

        [JsonPropertyName("expected_attributes")]
        public ExpectedAttributes ExpectedAttributes { get; set; }

        [JsonPropertyName("origin")]
        public FileOrigin FileOriginDetails { get; set; }
    }
}
