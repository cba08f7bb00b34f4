/*
 * Stores the policy as one JSON string in the configuration under a fixed name and reads it back.
 * Loading replaces configuration.AssetPolicy only when the stored JSON yields a policy.
 */
using System.Text.Json;
using Serilog;

namespace QuameDor.ApiModels
{
    /// <summary>
    /// Keeps the last received policy in the configuration store as JSON, so it survives a restart.
    /// </summary>
    public partial class AssetPolicy
    {
        private static readonly string _persistedPolicyName = "AssetPolicy";

        public static void LoadPersistedAssetPolicy(Configuration configuration)
        {
            // With no stored value, the current policy stays as it is.
            if (!configuration.GetStringValue(_persistedPolicyName, out var json))
            {
                return;
            }

            try
            {
                // Stored JSON "null" deserialises to null, and the ?? keeps the current policy.
                configuration.AssetPolicy = JsonSerializer.Deserialize<AssetPolicy>(json) ?? configuration.AssetPolicy;
            }
            catch (JsonException e)
            {
                // Unreadable JSON is logged, and the current policy is kept.
                Log.Logger.Error("AssetPolicy: Unable to read the persisted policy: " + e.Message);
            }
        }

        public bool Persist(Configuration configuration)
        {
            // Returns whatever SetValue reports about saving the string.
            return configuration.SetValue(_persistedPolicyName, JsonSerializer.Serialize(this));
        }
    }
}
