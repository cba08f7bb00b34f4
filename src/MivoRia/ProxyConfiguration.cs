/*
 * Checks whether the configured HttpClient can reach the API's health-check endpoint, and writes
 * the proxy setup to the log so that failures can be diagnosed. TestProxyConfiguration first logs
 * the WinINet and WinHTTP system proxies from Win32Interop.CheckSystemProxies and the four proxy
 * environment variables, then sends one GET request and reports whether it succeeded.
 * ConfigureProxy sets https_proxy in the process environment, and that value is what later tests
 * show in the logged variables.
 */
using System;
using System.Net.NetworkInformation;
using Serilog;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace MivoRia
{
    class ProxyConfiguration
    {
        private static readonly string _moduleName = "ProxyConfiguration";

        /// <summary>
        /// Validates with the API that the current proxy can reach the API endpoint
        /// </summary>
        /// <param name="client">HTTP client with proxy configured</param>
        /// <returns>Boolean indicating success/failure</returns>
        public static async Task<bool> TestProxyConfiguration(HttpClient client)
        {
            string? wininetProxy, winhttpProxy;
            Win32Interop.CheckSystemProxies(out wininetProxy, out winhttpProxy);
            // CheckSystemProxies leaves a value null when that proxy is unset; "not set" replaces
            // null so the log line is explicit.
            wininetProxy = wininetProxy ?? "not set";
            winhttpProxy = winhttpProxy ?? "not set";
            Log.Logger.Information(_moduleName + ": wininet proxy: " + wininetProxy);
            Log.Logger.Information(_moduleName + ": winhttp proxy: " + winhttpProxy);

            var http_proxy = Environment.GetEnvironmentVariable("http_proxy");
            var https_proxy = Environment.GetEnvironmentVariable("https_proxy");
            var all_proxy = Environment.GetEnvironmentVariable("all_proxy");
            var no_proxy = Environment.GetEnvironmentVariable("no_proxy");
            Log.Logger.Information($"{_moduleName}: environment proxy vars: http_proxy={http_proxy} https_proxy={https_proxy} all_proxy={all_proxy} no_proxy={no_proxy}");

            try
            {
                // A null health-check URL becomes "", which sends the request to the client's
                // BaseAddress, or throws into the catch when the client has none.
                HttpResponseMessage response = await client.GetAsync(SwellCommon.GetHealthCheckAPI() ?? "");
                Log.Logger.Information($"{_moduleName}: API health check returned status {response.StatusCode}");
                // GetAsync does not throw for error status codes, so a 4xx or 5xx reply ends here
                // as false, not in the catch.
                return response.IsSuccessStatusCode;
            }
            catch(Exception ex)
            {
                // Only one level of inner exception is added; for example, a wrapped socket error
                // gives "outer message inner message".
                string status = ex.Message;
                if (ex.InnerException != null)
                {
                    status += " " + ex.InnerException.Message;
                }
                Log.Logger.Information(_moduleName + ": API health check failed. " + status);
                return false;
            }
        }

        /// <summary>
        /// Set the proxy to the https_proxy environment variable
        /// </summary>
        /// <param name="swellProxy">https proxy in the http://proxy:port/ format</param>
        public static void ConfigureProxy(string swellProxy)
        {
            Log.Logger.Information(_moduleName + ": Setting https_proxy environment variable to " + swellProxy);
            // This sets the variable for the current process only, and child processes started
            // afterwards inherit it.
            Environment.SetEnvironmentVariable("https_proxy", swellProxy);
        }
    }
}
