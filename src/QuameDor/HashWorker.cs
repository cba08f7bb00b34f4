using System.Collections.Concurrent;
using System.Text;
using Serilog;
using QuameDor.ApiModels;

namespace QuameDor
{
    /// <summary>
    /// Hashes the files the scan and realtime workers select and passes them on to the ApiWorker.
    /// These members are also used by file selection, updates and diagnostics.
    /// </summary>
    internal static partial class HashWorker
    {
        private static readonly string _moduleName = "HashWorker";

        /// <summary>
        /// The download marker of a file: an alternate stream on NTFS; elsewhere the same name
        /// is a sibling file.
        /// </summary>
        public const string ZONE_IDENTIFIER_STREAM = ":Zone.Identifier";

        // A marker larger than this is refused unread.
        private const long MAX_ZONE_IDENTIFIER_SIZE = 64 * 1024;

        // .NET files seen by the hasher: IL assemblies by MVID, native images by path.
        private static readonly ConcurrentDictionary<string, string> _dotNetFilesByMvid = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, string> _nativeImageMvids = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lower-case hex, the form sent to the server and compared by FileStore.
        /// </summary>
        public static string HashToString(byte[] hash)
        {
            return Convert.ToHexStringLower(hash);
        }

        /// <summary>
        /// For files whose extension is not in the policy: interesting when the content starts
        /// like a DOS/PE executable or is the antivirus test file.
        /// </summary>
        public static bool IsInterestingFile(FileStream stream, string filename)
        {
            byte[] buffer = new byte[FileSelection.EICAR_MAX_SIZE];
            stream.Position = 0;
            int read = stream.ReadAtLeast(buffer, buffer.Length, false);

            if (read >= 2 && buffer[0] == (byte)'M' && buffer[1] == (byte)'Z')
            {
                Log.Logger.Verbose($"{_moduleName}: Executable header found in {filename}");
                return true;
            }

            if (stream.Length <= FileSelection.EICAR_MAX_SIZE
                && Encoding.ASCII.GetString(buffer, 0, read).StartsWith(FileSelection.EICAR, StringComparison.Ordinal))
            {
                Log.Logger.Verbose($"{_moduleName}: Test file content found in {filename}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the download marker of the stream's file. False and null when there is none or
        /// it is malformed or too large; keys that are absent are left at their defaults. URLs
        /// keep scheme and host only.
        /// </summary>
        public static bool ResolveFileOrigin(FileStream stream, out FileOrigin fileOrigin)
        {
            fileOrigin = null;
            string markerPath = stream.Name + ZONE_IDENTIFIER_STREAM;
            try
            {
                FileInfo markerInfo = new FileInfo(markerPath);
                if (!markerInfo.Exists)
                {
                    return false;
                }
                if (markerInfo.Length > MAX_ZONE_IDENTIFIER_SIZE)
                {
                    Log.Logger.Warning($"{_moduleName}: Download marker of {stream.Name} is too large ({markerInfo.Length})");
                    return false;
                }

                string[] lines;
                using (var markerStream = new FileStream(markerPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(markerStream))
                {
                    lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                }
                if (lines.Length == 0 || !lines[0].Equals("[ZoneTransfer]", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var web = new FileOrigin.WebOrigin();
                foreach (string line in lines.Skip(1))
                {
                    int separator = line.IndexOf('=');
                    if (separator <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();

                    if (key.Equals("ZoneId", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!uint.TryParse(value, out uint zoneId))
                        {
                            return false;
                        }
                        web.ZoneId = zoneId;
                    }
                    else if (key.Equals("ReferrerUrl", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!TryGetSchemeAndHost(value, out string url))
                        {
                            return false;
                        }
                        web.ReferrerUrl = url;
                    }
                    else if (key.Equals("HostUrl", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!TryGetSchemeAndHost(value, out string url))
                        {
                            return false;
                        }
                        web.HostUrl = url;
                    }
                }

                fileOrigin = new FileOrigin { Web = web };
                return true;
            }
            catch (Exception e)
            {
                Log.Logger.Debug($"{_moduleName}: Cannot read download marker of {stream.Name}: {e.Message}");
                return false;
            }
        }

        private static bool TryGetSchemeAndHost(string value, out string url)
        {
            url = null;
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) || string.IsNullOrEmpty(uri.Host))
            {
                return false;
            }
            url = uri.Scheme + "://" + uri.Host;
            return true;
        }

        /// <summary>
        /// Writes the native images seen whose IL assembly (same MVID) has not been seen, one
        /// "path MVID" line each, after a count line.
        /// </summary>
        public static async Task CollectOrphanedNativeImagesStat(string statFilePath)
        {
            try
            {
                var orphans = _nativeImageMvids
                    .Where(image => !_dotNetFilesByMvid.ContainsKey(image.Value))
                    .Select(image => $"{image.Key} {image.Value}")
                    .ToList();

                var lines = new List<string>
                {
                    $"Native images: {_nativeImageMvids.Count}, .NET files: {_dotNetFilesByMvid.Count}, orphaned: {orphans.Count}"
                };
                lines.AddRange(orphans);
                await File.WriteAllLinesAsync(statFilePath, lines);
            }
            catch (Exception e)
            {
                Log.Logger.Error($"{_moduleName}: Failed to write orphaned native images: {e.Message}");
            }
        }
    }
}
