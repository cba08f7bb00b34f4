/*
 * Holds a major.minor.patch version read from or written to JSON under lower-case names, with
 * value equality over all three parts.
 */
using System.Text.Json.Serialization;

namespace QuameDor
{
    public class ForwarderVersion
    {

        [JsonPropertyName("major")]
        public uint Major { get; set; } = 0;

        [JsonPropertyName("minor")]
        public uint Minor { get; set; } = 0;

        [JsonPropertyName("patch")]
        public uint Patch { get; set; } = 0;

        /// <summary>
        /// Equal only to another ForwarderVersion whose three parts all match.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj == null || !(obj is ForwarderVersion))
            {
                return false;
            }

            var version = (ForwarderVersion)obj;
            return Major == version.Major && Minor == version.Minor && Patch == version.Patch;
        }

        /// <summary>
        /// Two nulls are equal; a null and a non-null are not.
        /// </summary>
        public static bool operator ==(ForwarderVersion? v1, ForwarderVersion? v2)
        {
            if ((object?)v1 == null)
            {
                return (object?)v2 == null;
            }
            return v1.Equals(v2);
        }

        public static bool operator !=(ForwarderVersion? v1, ForwarderVersion? v2)
        {
            return !(v1 == v2);
        }

		public override int GetHashCode()
		{
			// Combines the parts as ((17*31+Major)*31+Minor)*31+Patch, so 1.2.3 gives 507473 and
			// equal versions share a hash.
			int hash = 17;
			hash = (hash * 31) + Major.GetHashCode();
			hash = (hash * 31) + Minor.GetHashCode();
			hash = (hash * 31) + Patch.GetHashCode();
			return hash;
		}
	}
}
