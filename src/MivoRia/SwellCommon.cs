using Microsoft.Win32;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;

namespace MivoRia
{
    /// <summary>
    /// Paths, API addresses and log naming shared by the service. Settings are read from the
    /// product's registry key.
    /// </summary>
    public static class SwellCommon
    {
        private static readonly string _moduleName = "SwellCommon";
        private static readonly string ProductKey = "SOFTWARE\\Alrelio\\QuameDor";

        public enum LogFileType
        {
            Kernel
        }

        /// <summary>
        /// Base of the data folders; the service restricts its permissions at start.
        /// </summary>
        public static string AppDataBasePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alrelio");

        public static string GetAppDataPath() => Path.Combine(AppDataBasePath, "QuameDor");

        /// <summary>
        /// Log collection zips this whole folder, so every log file lives here.
        /// </summary>
        public static string GetLogPath() => Path.Combine(GetAppDataPath(), "logs");

        public static string GetUpdatePath() => Path.Combine(GetAppDataPath(), "update");

        /// <summary>
        /// The updater holds this file while it runs; the registry value LockFile overrides it.
        /// </summary>
        public static string GetUpdateLockFile() =>
            GetRegistryString(CommonNames.configuration_LockFile) ?? Path.Combine(GetAppDataPath(), "update.lock");

        /// <summary>
        /// Base address of the cloud API from the registry value APIServer, without a trailing slash;
        /// null when the value is not set.
        /// </summary>
        public static string? GetAssetAPI()
        {
            var server = GetRegistryString(CommonNames.configuration_APIServer);
            return string.IsNullOrWhiteSpace(server) ? null : server.Trim().TrimEnd('/');
        }

        public static string? GetRegistrationAPI() => GetAssetAPI();

        public static string? GetHealthCheckAPI() => GetAssetAPI() is string api ? api + "/v1/health" : null;

        public static string UserAgent => "QuameDor/" + GetExecutableVersion();

        public static string GetExecutableVersion()
        {
            var location = typeof(SwellCommon).Assembly.Location;
            var version = string.IsNullOrEmpty(location) ? null : FileVersionInfo.GetVersionInfo(location).FileVersion;
            return version ?? typeof(SwellCommon).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }

        /// <summary>
        /// Lines look like "[2022-02-16 07:18:00.888 (12)] - Module: text"; the service's crash
        /// detection parses this shape back from the log.
        /// </summary>
        public static string GetLogFormatString() =>
            "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} ({ThreadId})] - {Level:u3} {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// The current log of the given type; generation n (1, 2, ...) names its rotated copies.
        /// </summary>
        public static string CreateLogFileName(LogFileType type) =>
            Path.Combine(GetLogPath(), LogBaseName(type) + ".log");

        public static string CreateLogFileName(LogFileType type, uint n) =>
            Path.Combine(GetLogPath(), $"{LogBaseName(type)}.{n}.log");

        private static string LogBaseName(LogFileType type) => type.ToString().ToLowerInvariant();

        /// <summary>
        /// Written at Fatal so the banner shows whatever the configured level.
        /// </summary>
        public static void LogStartupBanner()
        {
            Log.Logger.Fatal($"{_moduleName}: QuameDor {GetExecutableVersion()} starting, pid {Environment.ProcessId}, " +
                $"{Environment.OSVersion}, {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}, " +
                $"API {GetAssetAPI()}, data {GetAppDataPath()}");
        }

        private static string? GetRegistryString(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProductKey))
                {
                    return key?.GetValue(valueName) as string;
                }
            }
            catch (Exception e)
            {
                Log.Logger.Warning($"{_moduleName}: Could not read {valueName}: {e.Message}");
                return null;
            }
        }
    }
}
