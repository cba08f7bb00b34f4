/*
 * Reads a policy override from JSON. A private converter turns its "type" into a
 * ForwarderOverrideType, taking either a number or a name, and always writes the type back as the
 * enum's integer value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// One forwarder override of the policy. The type is read from its number or its name; any
    /// other type is kept as ForwarderOverrideUnspecified.
    /// </summary>
    public class ForwarderOverride
    {
        [JsonPropertyName("type")]
        [JsonConverter(typeof(TypeConverter))]
        public ForwarderOverrideType Type { get; set; }

        [JsonPropertyName("value")]
        public int Value { get; set; }

        private class TypeConverter : JsonConverter<ForwarderOverrideType>
        {
            public override ForwarderOverrideType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // A number that does not fit a long, or that has a fraction such as 1.5, becomes
                // ForwarderOverrideUnspecified instead of failing the whole read.
                if (reader.TokenType == JsonTokenType.Number)
                {
                    return reader.TryGetInt64(out var number) ? FromNumber(number) : ForwarderOverrideType.ForwarderOverrideUnspecified;
                }

                // Names match case-sensitively, so "etw_overrides" falls to
                // ForwarderOverrideUnspecified.
                switch (reader.GetString())
                {
                    case "DRIVER_OVERRIDES":
                        return ForwarderOverrideType.DriverOverrides;
                    case "ETW_OVERRIDES":
                        return ForwarderOverrideType.ETWOverrides;
                    default:
                        return ForwarderOverrideType.ForwarderOverrideUnspecified;
                }
            }

            private static ForwarderOverrideType FromNumber(long number)
            {
                // For example, 2 gives ETWOverrides, while 0 or 7 gives
                // ForwarderOverrideUnspecified.
                switch (number)
                {
                    case 1:
                        return ForwarderOverrideType.DriverOverrides;
                    case 2:
                        return ForwarderOverrideType.ETWOverrides;
                    default:
                        return ForwarderOverrideType.ForwarderOverrideUnspecified;
                }
            }

            public override void Write(Utf8JsonWriter writer, ForwarderOverrideType value, JsonSerializerOptions options)
            {
                // Writes a number, never a name, whichever form was read.
                writer.WriteNumberValue((int)value);
            }
        }
    }
}
