/*
 * Keeps one process-wide instance that builds the asset's self-description and PUTs it to the
 * asset's metadata endpoint. The description holds the forwarder version read from the executable,
 * the host name, the OS description, the client or server type from the registry and the
 * configured forwarder mode. Upload failures of any kind are logged and returned as false, never
 * thrown.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Serilog;
using MivoRia;
using QuameDor.ApiModels;

namespace QuameDor
{
    /// <summary>
    /// Builds what the asset reports about itself and uploads it to the metadata API.
    /// </summary>
    public class AssetMetadataApi
    {
        private static readonly string _moduleName = "AssetMetadataApi";
        private static AssetMetadataApi _instance = null;
        private static readonly object padlock = new object();
        private readonly Configuration _configuration;

        private AssetMetadataApi(Configuration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Only the first call's configuration is kept; later calls get that same object whatever
        /// they pass.
        /// </summary>
        public static AssetMetadataApi GetInstance(Configuration configuration)
        {
            lock (padlock)
            {
                return _instance ??= new AssetMetadataApi(configuration);
            }
        }

        public AssetMetadata BuildMetadata()
        {
            Version.TryParse(SwellCommon.GetExecutableVersion(), out var version);
            return new AssetMetadata
            {
                ForwarderVersion = new ForwarderVersion
                {
                    Major = (uint)Math.Max(0, version?.Major ?? 0),
                    Minor = (uint)Math.Max(0, version?.Minor ?? 0),
                    Patch = (uint)Math.Max(0, version?.Build ?? 0),
                },
                DnsHostname = System.Net.Dns.GetHostName(),
                WindowsDescription = RuntimeInformation.OSDescription,
                WindowsType = GetWindowsType(),
                ForwarderMode = _configuration.ForwarderMode,
            };
        }

        /// <summary>
        /// The product type Windows keeps in the registry: WinNT is a client, anything else a server.
        /// </summary>
        private static WindowsType GetWindowsType()
        {
            try
            {
                // A missing key leaves productType null, which reports UNKNOWN.
                using var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ProductOptions");
                var productType = key?.GetValue("ProductType") as string;
                if (string.IsNullOrEmpty(productType))
                {
                    return WindowsType.UNKNOWN;
                }
                // For example, "ServerNT" or "LanmanNT" gives SERVER.
                return productType == "WinNT" ? WindowsType.CLIENT : WindowsType.SERVER;
            }
            catch (Exception)
            {
                // A failed registry read gives UNKNOWN instead of stopping the metadata from being
                // built.
                return WindowsType.UNKNOWN;
            }
        }

        public async Task<bool> UploadMetadata(HttpClient client, CancellationToken cancellationToken)
        {
            try
            {
                // The metadata is built inside the try, so a failure while building it is also
                // caught and returned as false.
                var response = await client.PutAsJsonAsync(
                    SwellCommon.GetAssetAPI() + "/v1/assets/" + _configuration.GetAssetId() + "/metadata",
                    BuildMetadata(), cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Logger.Error($"{_moduleName}: Metadata upload failed, {response.StatusCode}");
                    return false;
                }
                Log.Logger.Information(_moduleName + ": Metadata uploaded");
                PerformanceCounters.Increment(PerformanceCounters.CounterType.MetadataUploads);
                return true;
            }
            catch (Exception e)
            {
                // Failures caused by cancellation are not logged, but still return false.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Log.Logger.Error($"{_moduleName}: Exception uploading metadata: {e.Message}");
                }
                return false;
            }
        }
    }
}
