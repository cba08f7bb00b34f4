namespace QuameDor
{
    using Microsoft.Extensions.FileSystemGlobbing;
    using Microsoft.Extensions.Options;
    using Microsoft.Win32.SafeHandles;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class FileSelection
    {
        /// <summary>
        /// Lazily created singleton that holds the exclusion and extension policy; all of its
        /// fields are guarded by _lock.
        /// </summary>
        private static FileSelection _instance = null;
        private static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        private static readonly long _maxFileSize = (512 * 1024 * 1024);   // 512 megabytes
        private static readonly string _moduleName = "FileSelection";

        List<string> _extensions = new();
        List<(string, string)> _sanitizedExclusions = new List<(string, string)>();
        Dictionary<string, ExclusionMatcher> _sanitizedExclusionMatchers = new();
        List<(string, string)> _sanitizedBackscanExclusions = new List<(string, string)>();
        Dictionary<string, ExclusionMatcher> _sanitizedBackscanExclusionMatchers = new();
        private static ManualResetEvent _policyConsumedEvent = new ManualResetEvent(false);

        public static readonly Configuration configuration;

        #region Constructors

        static FileSelection()
        {
            configuration = RegistryConfiguration.Instance;
        }

        private FileSelection()
        {
        }

        #endregion Constructors

        /// <summary>
        /// Double-checked creation: the fast path takes only a read lock, and the null test is
        /// repeated under the write lock so two threads cannot both create an instance.
        /// </summary>
        public static FileSelection GetInstance()
        {
            bool instanceExists = false;

            _lock.EnterReadLock();
            instanceExists = _instance != null;
            _lock.ExitReadLock();

            if (instanceExists)
            {
                return _instance;
            }

            _lock.EnterWriteLock();
            try
            {
                // Maybe somebody has allocated an instance while we were waiting
                if (_instance == null)
                {
                    _instance = new FileSelection();
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
            return _instance;
        }

        public static ManualResetEvent PolicyConsumedEvent
        {
            get { return _policyConsumedEvent; }
        }


        /// <summary>
        /// The .Net GetPathRoot function does not reparse a string to normalize it for certain types of prefixes.
        /// (See https://learn.microsoft.com/en-us/windows/win32/fileio/naming-a-file and
        /// https://learn.microsoft.com/en-us/windows/win32/fileio/maximum-file-path-limitation?tabs=registry#path-prefixes for more info on supported prefixes)
        /// This is fine for full filenames paths but is problematic for relative paths that needs normalization.  In
        /// some cases, we want to do one string lookup based on the root, and another for the remainder. 
        /// This wrapper fixes that problem.
        /// </summary>
        /// <param name="path">Path to extract the root from</param>
        /// <returns></returns>
        public static string? GetPathRoot(string path)
        {
            string? result = null;

            if (string.IsNullOrEmpty(path))
            {
                Log.Logger.Error($"{_moduleName} - Empty path passed in to GetPathRoot");
                return result;
            }
            try
            {
                result = Path.GetPathRoot(path);
            }
            catch (Exception e)
            {
                Log.Logger.Error($"{_moduleName} - Exception thrown in GetPathRoot {path}. {e.Message}");
                result = null;
            }
            // A root of one character or less, such as a lone "\", is treated as having no root
            // and null is returned; off Windows "/" is the root of every full path.
            if ((result != null) && (result.Length > 1 || (result == "/" && !OperatingSystem.IsWindows())))
            {
                // Paths without drive letters will have the same prefix of \\.  We need to reformat and reparse:
                // Example \\test\hello.txt==>\\test\  Example: \\.\PhysicalDrive3HarddiskVolume3==>\\.\PhysicalDrive3
                if ((result.Last() != '\\') && (path.Length > result.Length) && ((path[result.Length] == '\\') || (path[result.Length] == '/')))
                {
                    result = $"{result}\\";
                }
            }
            else
            {
                result = null;
            }
            return result;
        }


        /// <summary>
        /// In some registry APIs, paths are passed with a '\' after a colon except when it is the first character after a colon 
        /// A named ADS will have a string after the second colon.  "c:\hello.txt:stream:$DATA"
        /// This can lead to inconsistencies in how the glob match algorithm treats excluded files
        /// matching the API chosen.  Add the backslash always for consistency between API calls.
        /// </summary>
        /// <param name="input">String to adjust</param>
        /// <returns>Normalized string with backslash included</returns>
        public static string AddBackslashAfterColon(string input)
        {
            // The zero-width match inserts "\" after every colon that is not already followed by
            // one, so "c:\a.txt:s:$DATA" becomes "c:\a.txt:\s:\$DATA".
            string pattern = @"(?<=:)(?!\\)";
            return Regex.Replace(input, pattern, "\\");
        }

        /// <summary>
        /// Exclusions can be "absolute paths" when we believe the service is chrooting with a prefix or when the user
        /// passes in an absolute path.  This method strips the prefix if it exists and normalizes the inputs.
        /// Prefixes strictly contain the device name like HarddiskVolume3.  Any extended path styles like \\?\ or \??\
        /// are not nessecary in exclusions and will not work.  Caller agrees to comply to that convention.
        /// Identifying the parameter source and adding the string has been added to multiple specs so if that changes,
        /// then this method should evolve alongside.
        /// </summary>
        /// <param name="path">Absolute path owned by the caller including optional \\Device\ prefix</param>
        /// <returns>A tuple that returns the normalized path string without the \\Device prefix and that prefix</returns>
        public static (string? mountPrefix, string? normalizedPath) GetNormalizedExclusionString(string path)
        {
            // Returns (root, rest) with the root cut off so that patterns can be grouped by root.
            // Either part is null when the path could not be parsed.
            if (string.IsNullOrEmpty(path))
            {
                Log.Logger.Error($"{_moduleName} - Empty path passed in to GetNormalizedPathString");
                return (null, null);
            }
            path = AddBackslashAfterColon(path);
            string? normalizedString, rootString = GetPathRoot(path);

            if (rootString != null)
            {
                try
                {
                    normalizedString = Path.GetFullPath(path);
                    // Only a lower-case root matched against an upper-case result is handled, by
                    // lower-casing the first character of the full path.
                    if ((rootString[0] != normalizedString[0]) && (Char.ToLower(normalizedString[0]) == rootString[0]))
                    {
                        // Case where certain APIs do not return the same drive letter.  (See windows BaseAPI)
                        normalizedString = string.Concat(normalizedString.Substring(0, 1).ToLower().AsSpan(), normalizedString.AsSpan(1));
                    }

                }
                catch (Exception e)
                {
                    Serilog.Log.Logger.Error($"{_moduleName} - Exception thrown in GetFullPath {path}. {e.Message}");
                    normalizedString = null;
                    rootString = null;
                }
            }
            else
            {
                // Special case for paths starting with GLOB characters instead of a full path.
                // Hacking it to work for exclusions similar to extensions and not global backup exclusions etc.
                // C:\ == 3 characters, Func will add C:\ to a full path.Prepend \ to special case on first character outside a "full path".
                // Off Windows the full path is made under "/" instead.
                string hackPrefixFalseLengthString = OperatingSystem.IsWindows() ? "c:\\" : "/";
                // A leading separator is kept in the result by taking one extra character back
                // from the "c:\" prefix, so "\foo" stays "\foo" rather than becoming "foo".
                bool fixFirstCharacter = (path[0] == '/') || (path[0] == '\\');
                try
                {
                    // Example: "*.tmp" becomes "c:\*.tmp" and is cut back to "*.tmp"; "\x\*.tmp"
                    // is cut back to "\x\*.tmp".
                    normalizedString = Path.GetFullPath(hackPrefixFalseLengthString + path).Substring(hackPrefixFalseLengthString.Length - (fixFirstCharacter ? 1 : 0));
                }
                catch (Exception e)
                {
                    Serilog.Log.Logger.Error($"{_moduleName} - Exception thrown in GetFullPath2 {path}. {e.Message}");
                    normalizedString = null;
                    rootString = null;
                }
            }
            // normalizedString is null here when an exception was caught above; the entry is then
            // returned as (null, null) and dropped by the caller.
            if (normalizedString?.Length == 0)
            {
                normalizedString = null;
            }
            if ((rootString != null) && (rootString.Length > 0))
            {
                if (normalizedString.Length >= rootString.Length)
                {
                    normalizedString = normalizedString.Substring(rootString.Length);
                    // Moves the separator onto the root, so "\\srv\share" plus "\a.txt" becomes
                    // root "\\srv\share\" and pattern "a.txt", which matches how PathExcluded cuts
                    // paths.
                    if (!rootString.EndsWith('\\') && normalizedString.StartsWith('\\'))
                    {
                        rootString += '\\';
                        normalizedString = normalizedString.Substring(1);
                    }
                }
                else
                {

                    Serilog.Log.Logger.Error($"{_moduleName} - exclusion pattern {normalizedString} is shorter than {rootString}");
                }
            }
            return (rootString, normalizedString);
        }

        /// <summary>
        /// Environment variables are expanded before normalizing. Null or empty entries, and
        /// entries that fail to normalize, are dropped silently.
        /// </summary>
        public static List<(string, string)> InitializeSanitizedExclusions(IReadOnlyList<string> exclusionsUnsanitized)
        {
            List<(string, string)> sanitized = new List<(string, string)>();
            if (exclusionsUnsanitized == null)
            {
                return sanitized;
            }

            foreach (string exclusion in exclusionsUnsanitized)
            {
                if ((exclusion == null) || (exclusion.Length == 0))
                {
                    continue;
                }
                string expandedString = Environment.ExpandEnvironmentVariables(exclusion);
                var (bsPathRoot, normalizedString) = GetNormalizedExclusionString(expandedString);
                if (normalizedString != null)
                {
                    // Tuple order is (pattern, root); GenerateMatchersForExclusions reads Item2 as
                    // the root.
                    sanitized.Add((normalizedString, bsPathRoot));

                }
            }

            return sanitized;
        }

        public void SetRealtimeExclusions(IReadOnlyList<string> exclusions)
        {
            _lock.EnterWriteLock();
            try
            {
                _sanitizedExclusions = InitializeSanitizedExclusions(exclusions);
                _sanitizedExclusionMatchers = ExclusionMatcher.GenerateMatchersForExclusions(_sanitizedExclusions);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public List<(string, string)> CopyRealtimeExclusions()
        {
            List<(string, string)> sanitized = new List<(string, string)>();
            _lock.EnterReadLock();
            try
            {
                sanitized = _sanitizedExclusions.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
            return sanitized;
        }

        public void SetBackscanExclusions(IReadOnlyList<string> exclusions)
        {
            _lock.EnterWriteLock();
            try
            {
                _sanitizedBackscanExclusions = InitializeSanitizedExclusions(exclusions);
                _sanitizedBackscanExclusionMatchers = ExclusionMatcher.GenerateMatchersForExclusions(_sanitizedBackscanExclusions);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public List<(string, string)> CopyBackscanExclusions()
        {
            List<(string, string)> sanitized = new List<(string, string)>();
            _lock.EnterReadLock();
            try
            {
                sanitized = _sanitizedBackscanExclusions.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
            return sanitized;
        }


        public void SetExtension(IReadOnlyList<string> extensions)
        {
            _lock.EnterWriteLock();
            try
            {
                // A sorted copy is stored because ShouldForwardExtension uses BinarySearch. Both
                // compare ignoring case, so ".EXE" matches ".exe".
                _extensions = new(extensions);
                _extensions.Sort(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public List<string> CopyExtension()
        {
            List<string> extensions = new();
            _lock.EnterReadLock();
            try
            {
                extensions = _extensions.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
            return extensions;
        }

        public bool ShouldForwardExtension(string extension)
        {
            bool result = false;
            _lock.EnterReadLock();
            try
            {
                if ((_extensions != null) && _extensions.BinarySearch(extension, StringComparer.OrdinalIgnoreCase) >= 0)
                {
                    result = true;
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }
            return result;
        }

        /// <summary>
        /// Tests a path against the matcher for its root, falling back to the default matcher.
        /// </summary>
        /// <param name="filepath">The filepath to test</param>
        /// <param name="matchers">The matchers to test against, keyed by path root</param>
        /// <returns>True if the path is excluded</returns>
        public static bool PathExcluded(string filepath, IReadOnlyDictionary<string, ExclusionMatcher>? matchers)
        {
            // With no matchers nothing is excluded. Otherwise the path is cut at its root and
            // tested against that root's matcher, or the default matcher when the root has none.
            if ((matchers != null) && (matchers.Count > 0))
            {
                var testString = filepath;
                string? pathRoot = GetPathRoot(filepath);
                if ((pathRoot != null) && (pathRoot.Length > 0))
                {
                    testString = filepath.Substring(pathRoot.Length);
                }
                ExclusionMatcher? exclusionMatcher = ExclusionMatcher.GetExclusionMatcherForPathRoot(matchers, pathRoot);
                Log.Logger.Verbose($"{_moduleName}: Checking: {testString} root: {pathRoot} matcher: {(exclusionMatcher != null ? exclusionMatcher.ToString() : "")}");
                if (exclusionMatcher != null)
                {
                    PatternMatchingResult result = exclusionMatcher.matcher.Match(testString);

                    if (result.HasMatches)
                    {
                        Log.Logger.Debug($"{_moduleName}: Excluding {filepath} root: {pathRoot} matcher: {exclusionMatcher.ToString()}");
                        return true;
                    }
                }
            }
            return false;
        }

        public bool RealtimePathExcluded(string path)
        {
            bool pathExcluded = false;
            try
            {
                _lock.EnterReadLock();
                pathExcluded = PathExcluded(path, _sanitizedExclusionMatchers);

            }
            finally
            {
                _lock.ExitReadLock();
            }
            return pathExcluded;
        }

        public bool BackscanPathExcluded(string path)
        {
            bool pathExcluded = false;
            try
            {
                _lock.EnterReadLock();
                // Backscan honors both its own exclusions and the realtime ones.
                pathExcluded = PathExcluded(path, _sanitizedBackscanExclusionMatchers) || PathExcluded(path, _sanitizedExclusionMatchers);

            }
            finally
            {
                _lock.ExitReadLock();
            }
            return pathExcluded;
        }

        /// <summary>
        /// Reopens the file by its id to find its current path after a rename or move. Returns null
        /// on any failure or when there is no id.
        /// </summary>
        private static FileInfo GetFileInfoById(string filename, byte[] fileIdentifier)
        {
            FileInfo fileInfo = null;
            try
            {
                if (fileIdentifier != null)
                {
                    using (FileStream fOpenedById = MivoRia.Win32Interop.OpenFileByFileId(filename, fileIdentifier))
                    {
                        string currentPath = MivoRia.Win32Interop.GetPathFromHandle(fOpenedById.SafeFileHandle);
                        FileInfo fileInfoById = new FileInfo(FileNormalize.NormalizeName(currentPath));

                        if (fileInfoById.Exists)
                        {
                            fileInfo = fileInfoById;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Debug($"{_moduleName}: Exception opening file file {filename}, id: {Convert.ToHexString(fileIdentifier)}: {e.Message}");
            }

            return fileInfo;
        }

        public static (string fileOnly, string? stream) ParseStreamName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return (path, null);
            }
            // The last colon splits off an alternate data stream; the colon at index 1 (a drive
            // letter) is not counted. The stream part keeps its leading colon.
            int separator = path.LastIndexOf(':');
            if (separator > 1)
            {
                string filename = path.Substring(0, separator);
                string stream = path.Substring(separator);
                return (filename, stream);
            }
            return (path, null);

        }

        /// <summary>
        /// Falls back to opening by file id when the name no longer exists. For a stream path, the
        /// stream name is put back onto the path found through the id.
        /// </summary>
        public static bool GetFileInfo(string filename, byte[] fileIdentifier, out FileInfo? resultFileInfo)
        {
            resultFileInfo = null;
            try
            {
                FileInfo fileInfo = new FileInfo(filename);
                if (!fileInfo.Exists)
                {
                    fileInfo = GetFileInfoById(filename, fileIdentifier);
                    if (fileInfo != null && fileInfo.Exists)
                    {
                        Log.Logger.Debug($"{_moduleName}: File is opened by Id: {fileInfo.FullName}, id: {Convert.ToHexString(fileIdentifier)}, old name: {filename}");
                    }
                }

                if ((fileInfo == null) || !fileInfo.Exists)
                {
                    Log.Logger.Information($"{_moduleName}: File went away before forwarding, skipping {filename}");
                    return false;
                }
                if (!filename.Equals(fileInfo.FullName))
                {
                    // Old file is NTFS ADS Stream or \\?\\Mountpoint\ including this.  Fidelity between the strings better then relying
                    // on the CreatFile call & FileIdenfier as the FID may be different.
                    var (fileOnly, stream) = ParseStreamName(filename);
                    if (stream != null)
                    {
                        // Check if this a case where the original FID matches but the file name has changed or where the Source is an Stream
                        var (fileOnlyNew, streamNew) = ParseStreamName(fileInfo.FullName);
                        if ((streamNew == null) || (!streamNew.Equals(stream)))
                        {
                            var fixedFilename = fileOnlyNew + stream;
                            fileInfo = new FileInfo(fixedFilename);
                            if (!fileInfo.Exists)
                            {
                                Log.Logger.Information($"{_moduleName}: Stream went away before forwarding, skipping {filename}");
                                return false;
                            }
                        }
                    }
                }
                resultFileInfo = fileInfo;
            }
            catch (Exception e)
            {
                Log.Logger.Information($"{_moduleName}: Exception checking size on {filename}, skipping. {e.Message}");
            }
            return (resultFileInfo != null);
        }


        public static bool PolicyCheckFileSize(string filename, byte[] fileIdentifier, out FileInfo? resultFileInfo)
        {
            resultFileInfo = null;

            if(!GetFileInfo(filename, fileIdentifier, out FileInfo? fileInfo))
            {
                return false;
            }

            // The limit is fixed at 512 MiB; empty files are also skipped because there is nothing
            // to scan.
            if (fileInfo.Length > _maxFileSize)
            {
                Serilog.Log.Logger.Information($"{_moduleName}: File size is bigger than policy setting, skipping {filename} ({fileInfo.Length}, {_maxFileSize})");
                return false;
            }
            if (fileInfo.Length == 0)
            {
                Serilog.Log.Logger.Debug($"{_moduleName}: File is empty, skipping {filename}");

                return false;
            }
            resultFileInfo = fileInfo;
            return true;
        }

        /// <summary>
        /// Check if the file has a bad extension or type.  We include LNK files in this class as some backscan extensions are unreliable at times.  Will at some point build a more robust caching
        /// mechanism if the function is wildly expensive.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static bool ShouldFilterFile(string fileName)
        {
            // Shortcut files are forwarded only when ShellLink judges them interesting.
            if (fileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && !ShellLink.IsInterestingLNK(fileName))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Checks run in this order: size and existence, then path exclusion, then file type. The
        /// FileInfo is set whenever the size check passes, even if a later check rejects the file.
        /// </summary>
        public static bool ShouldForwardRealtime(string filename, byte[] fileIdentifier, out FileInfo? fileInfo)
        {
            if (PolicyCheckFileSize(filename, fileIdentifier, out fileInfo))
            {
                if (!FileSelection.GetInstance().RealtimePathExcluded(filename))
                {
                    if (!ShouldFilterFile(filename))
                    {
                        return true;
                    }
                    else
                    {
                        Serilog.Log.Logger.Debug($"{_moduleName}: Excluded by file type and content. Skipping {filename}");
                    }
                }
                else
                {
                    Serilog.Log.Logger.Debug($"{_moduleName}: Excluded by path policy. Skipping {filename}");
                }
            }
            else
            {
                Serilog.Log.Logger.Debug($"{_moduleName}: Out of policy due to size. Skipping {filename}");
            }

            return false;
        }

        public const uint EICAR_MAX_SIZE = 128;
        /// <summary>
        /// The standard antivirus test string; its length is used below as the minimum size worth
        /// checking for content.
        /// </summary>
        public const string EICAR = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        public static bool ShouldForwardBackscan(string filename, out bool isKnownFileType)
        {
            FileSelection sInstance = FileSelection.GetInstance();
            isKnownFileType = false;

            // Exclusion is checked before touching the file, so excluded paths are never opened.
            if (sInstance.BackscanPathExcluded(filename))
            {
                return false;
            }

            string fileExtension = Path.GetExtension(filename);

            if (!PolicyCheckFileSize(filename, null, out FileInfo fileInfo))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(fileExtension) && sInstance.ShouldForwardExtension(fileExtension))
            {
                isKnownFileType = true;
                Serilog.Log.Logger.Verbose($"{_moduleName}: Extension found, forwarding {filename}");
                return true;
            }


            // Applies only to files whose extension is not listed; a listed extension forwards any
            // non-empty file.
            if (fileInfo.Length < EICAR.Length)
            {
                // Too small for any magic bytes or ext
                Serilog.Log.Logger.Debug($"{_moduleName}: Minimum size not met for magic bytes, skipping {filename}  ({fileInfo.Length}, {FileSelection.EICAR.Length})");
                return false;
            }
            try
            {
                using (FileStream fstream = SwellFileStreamFactory.SequentialReaderFactory(filename))
                {
                    // The handle is wrapped with ownsHandle false, so disposing hstream does not
                    // close the handle that fstream still owns.
                    using (SafeFileHandle clonedHandle = new SafeFileHandle(fstream.SafeFileHandle.DangerousGetHandle(), false))
                    {
                        using (FileStream hstream = new FileStream(clonedHandle, FileAccess.Read, 4096))
                        {
                            if (!HashWorker.IsInterestingFile(hstream, filename))
                            {
                                Serilog.Log.Logger.Verbose($"{_moduleName}: Skipping uninteresting file {filename}");
                                return false;
                            }
                        }
                    }
                }

                Serilog.Log.Logger.Verbose($"{_moduleName}: Forwarding {filename} for content check");
                isKnownFileType = true;
                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error($"{_moduleName}: Exception while opening {filename}: {e.Message}");
            }

            return false;
        }

        public class ExclusionMatcher
        {
            /// <summary>
            /// The key for patterns with no root. Its pipe characters cannot appear in a real path
            /// root, so it never collides with one.
            /// </summary>
            private static readonly string defaultPathRoot = "|default|";

            public List<string> exclusionsNoPathRoot { get; set; } = new List<string>();

            public Matcher matcher { get; set; } = new Matcher();

            private static string GenerateKey(string? pathRoot)
            {
                if (string.IsNullOrEmpty(pathRoot))
                {
                    return defaultPathRoot;
                }
                // Roots are upper-cased so that lookup ignores the case of the drive letter or
                // device.
                return pathRoot.ToUpper();
            }

            public override string ToString()
            {
                return string.Join(", ", exclusionsNoPathRoot) ?? "";
            }

            /// <summary>
            /// Builds one matcher per path root.  Exclusions without a root are added to every matcher.
            /// </summary>
            /// <param name="exclusions">Tuples of the pattern without root and its root</param>
            /// <returns>Matchers keyed by path root</returns>
            public static Dictionary<string, ExclusionMatcher> GenerateMatchersForExclusions(IReadOnlyList<(string, string)> exclusions)
            {
                Dictionary<string, ExclusionMatcher> matchers = new Dictionary<string, ExclusionMatcher>();
                // All keys are created first so that patterns without a root, added in the second
                // pass, reach every rooted matcher whatever order the list is in.
                foreach (var exclusion in exclusions)
                {
                    string key = GenerateKey(exclusion.Item2);
                    if (!matchers.ContainsKey(key))
                    {
                        matchers[key] = new ExclusionMatcher();
                    }
                }

                foreach (var exclusion in exclusions)
                {
                    // A pattern without a root goes into every matcher, and into the default
                    // matcher only if some pattern without a root created it.
                    if (string.IsNullOrEmpty(exclusion.Item2))
                    {
                        foreach (string key in matchers.Keys)
                        {
                            matchers[key].exclusionsNoPathRoot.Add(exclusion.Item1);
                            matchers[key].matcher.AddInclude(exclusion.Item1);
                        }
                        continue;
                    }

                    string rootKey = GenerateKey(exclusion.Item2);
                    matchers[rootKey].exclusionsNoPathRoot.Add(exclusion.Item1);
                    matchers[rootKey].matcher.AddInclude(exclusion.Item1);
                }
                return matchers;
            }

            public static ExclusionMatcher? GetExclusionMatcherForPathRoot(IReadOnlyDictionary<string, ExclusionMatcher> matchers, string? pathRoot)
            {
                string key = GenerateKey(pathRoot);
                if (matchers.ContainsKey(key))
                {
                    return matchers[key];
                }
                if (matchers.ContainsKey(defaultPathRoot))
                {
                    return matchers[defaultPathRoot];
                }
                return null;
            }
        }

    }
}
