/*
 * Holds one file's path, expected attributes and optional origin as a JSON record built from a
 * FileAction, and can measure its own UTF-8 JSON size.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    public class FileRecord
    {
        public enum FileObsoletedReason
        {
            None,
            Renamed,
            Changed,
            Deleted
        }

        /// <summary>
        /// Copies path, attributes and origin as they are; ObsoletionReason stays at its default,
        /// None.
        /// </summary>
        public static FileRecord fromFileAction(FileAction fileAction)
        {
            FileRecord fileRecord = new FileRecord();

            fileRecord.FilePath = fileAction.FilePath;
            fileRecord.ExpectedAttributes = fileAction.ExpectedAttributes;
            fileRecord.FileOriginDetails = fileAction.FileOriginDetails;

            return fileRecord;
        }


        [JsonPropertyName("file_path")]
        public string FilePath { get; set; }
        [JsonPropertyName("expected_attributes")]
        public ExpectedAttributes ExpectedAttributes { get; set; }

        /// <summary>
        /// Omitted from the JSON when null, so records without an origin carry no origin key.
        /// </summary>
        [JsonPropertyName("origin")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FileOrigin FileOriginDetails { get; set; }

        /// <summary>
        /// Kept in memory only and never written to JSON.
        /// </summary>
        [JsonIgnore]
        public FileObsoletedReason ObsoletionReason { get; set; }


        [JsonIgnore]
        public int SerializedSize
        {
            get
            {
                try
                {
                    // SerializedSize is itself JsonIgnore, so serializing this does not re-enter
                    // the getter.
                    string serialized = JsonSerializer.Serialize(this);
                    return System.Text.Encoding.UTF8.GetBytes(serialized).Length;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Logger.Error("SerializedSize caught exception: " + ex.Message);
                }

                // A failed serialization is logged and reported as size 0.
                return 0;
            }
        }
    }
}
