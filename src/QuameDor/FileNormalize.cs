namespace QuameDor
{
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;

    public static class FileNormalize
    {
        internal static Dictionary<string, List<string>> _volumeMappings = null;
        private static ReaderWriterLockSlim _volumeMappingsLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Length of the "\\?\Volume{guid}\" prefix including its trailing backslash; names shorter
        /// than this cannot hold a volume GUID path.
        /// </summary>
        private const int VolumeEndOffset = 49; // '\\?\Volume{45f92177-0000-0000-0000-100000000000}\'
        /// <summary>
        /// Index just past "\Device\X", so the search for the separator after the device name never
        /// stops inside the "\Device\" prefix itself.
        /// </summary>
        private static readonly int DeviceEndOffset = 10;
        private const uint DefaultBufferLength = 256;
        private static readonly string _moduleName = "FileNormalize";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint QueryDosDeviceW(string lpDeviceName, char[] lpTargetPath, uint ucchMax);

        /// <summary>
        /// Must run before NormalizeName is called, since NormalizeName reads _volumeMappings
        /// without a null check.
        /// </summary>
        public static void Init()
        {
            UpdateVolumeMappings();
        }

        public static void UpdateVolumeMappings()
        {
            bool lockAcquired = false;
            try
            {
                Log.Debug($"{_moduleName}: Retrieving volume mappings");

                // The mappings are built completely outside the lock, so readers only ever see the
                // old dictionary or the finished new one.
                var mounts = MivoRia.Win32Interop.GetVolumeMappings();


                if (mounts != null)
                {
                    //
                    // The set of names returned by GetVolumeMappings does not always include all possible prefix
                    // names such as multiple volume names mounted to the same drive letter.  We want to look up
                    // all possible names, so we add addition entries to the mounts for all volumes we see.
                    //
                    List<(string, string)> discoveredMounts = new();

                    foreach (var kvp in mounts)
                    {
                        foreach (var name in kvp.Value)
                        {
                            // Adds every NT device name behind each mounted name, so
                            // "\Device\HarddiskVolume3" style paths can be resolved as well as
                            // volume GUID paths.
                            var additionalDeviceInfo = GetNtDeviceNames(name);

                            foreach (var dev in additionalDeviceInfo)
                            {


                                discoveredMounts.Add((dev, name));
                            }
                        }
                    }

                    foreach (var mount in discoveredMounts)
                    {
                        // A device that already has a key gets the extra name appended;
                        // NormalizeName only ever uses the first name in each list.
                        if (!mounts.ContainsKey(mount.Item1))
                        {
                            mounts.Add(mount.Item1, new List<string> { mount.Item2 });
                        }
                        else
                        {
                            mounts[mount.Item1].Add(mount.Item2);
                        }
                    }


                    foreach (var kvp in mounts)
                    {
                        foreach (var name in kvp.Value)
                        {
                            Log.Debug($"{_moduleName}: Mapping {kvp.Key} = {name}");
                        }
                    }

                    // Only the reference swap is done under the write lock. If retrieval fails or
                    // returns null, the previous mappings stay in place.
                    _volumeMappingsLock.EnterWriteLock();
                    lockAcquired = true;
                    _volumeMappings = mounts;
                }
            }
            catch (Exception e)
            {
                Log.Error($"{_moduleName}: Exception while getting volume mappings.  {e.Message}");
            }
            finally
            {
                if (lockAcquired)
                {
                    _volumeMappingsLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Turns a native path into a drive-letter path where a mapping is known; otherwise returns
        /// the input with any extended prefix stripped. Returns "" for a "\Device\" name with no
        /// separator after the device.
        /// </summary>
        public static string NormalizeName(string filename)
        {
            Log.Verbose($"{_moduleName}: input name = {filename}");

            // Check if the file was opened from an extended path
            if (filename.StartsWith(@"\??\"))
            {
                // Too short to hold a volume GUID, so this cannot be a volume path and only the
                // "\??\" prefix is removed.
                if (filename.Length < VolumeEndOffset)
                {
                    // Short path to a non-indexed drive, strip first four symbols
                    return filename.Substring(4);
                }

                // In any other case normalize extended path
                filename = @"\\?\" + filename.Substring(4);

            }
            if (filename.StartsWith(@"\\?\Volume{"))
            {
                string volume = filename.Substring(0, VolumeEndOffset);

                _volumeMappingsLock.EnterReadLock();
                try
                {
                    // In idea there can be several mappings for the same volume guid
                    if (_volumeMappings.ContainsKey(volume) && (_volumeMappings[volume].Count > 0))
                    {
                        // The mapped name replaces the whole prefix including its trailing
                        // backslash, so the mapped value is expected to end in a backslash, as in
                        // "C:\".
                        var mapping = _volumeMappings[volume][0] + filename.Substring(VolumeEndOffset);
                        Log.Verbose($"{_moduleName}: normalized name = {mapping}");
                        return (mapping);
                    }
                }
                finally
                {
                    _volumeMappingsLock.ExitReadLock();
                }

                // An unmapped volume path is returned unchanged, still in "\\?\Volume{...}\" form.
                return filename;

            }
            else if (filename.StartsWith(@"\\?\"))
            {
                // Some other extended path to a non-indexed drive
                return filename.Substring(4);
            }
            else if (filename.StartsWith(@"\Device\"))
            {
                int deviceEnd = filename.IndexOf('\\', DeviceEndOffset);
                if (deviceEnd < 0)
                {
                    Log.Error($"{_moduleName}: Unexpected name to normalize = {filename}");

                    return ("");
                }

                string device = filename.Substring(0, deviceEnd);

                _volumeMappingsLock.EnterReadLock();
                try
                {
                    if (_volumeMappings.ContainsKey(device) && (_volumeMappings[device].Count > 0))
                    {
                        // Skips the separator after the device name; the mapping is expected to
                        // supply its own trailing backslash.
                        var mapping = _volumeMappings[device][0] + filename.Substring(deviceEnd + 1);
                        Log.Verbose($"{_moduleName}: normalized name = {mapping}");
                        return (mapping);
                    }
                }
                finally
                {
                    _volumeMappingsLock.ExitReadLock();
                }

            }
            return filename;
        }

        /// <summary>
        /// Lists the NT device targets for a DOS device name such as "C:" using QueryDosDeviceW.
        /// The result is lazy, so the native call runs only as the caller enumerates it. Other
        /// systems have no DOS device names, so none are listed there.
        /// </summary>
        public static IEnumerable<string> GetNtDeviceNames(string dosDeviceName)
        {
            if (string.IsNullOrWhiteSpace(dosDeviceName) || !OperatingSystem.IsWindows())
            {
                yield break;
            }

            // Expected input of the form:  "C:"
            dosDeviceName = dosDeviceName.Substring(0, 2);

            uint bufferLength = DefaultBufferLength;
            while (true)
            {
                var buffer = new char[bufferLength];
                var result = QueryDosDeviceW(dosDeviceName, buffer, bufferLength);
                if (result != 0)
                {
                    // We expect these are not evenly spaced but instead can vary in length.  We delineate on zero
                    // into what isn't necessarily a valid string.Split using a loop.
                    int start = 0;
                    // The result count includes the terminating nulls of the multi-string, so
                    // every entry is closed by a zero and none is lost.
                    for (var i = 0; i < result; i++)
                    {
                        if (buffer[i] == 0)
                        {
                            if (i > start)
                            {
                                var dev = new string(buffer, start, i - start);
                                if (!string.IsNullOrWhiteSpace(dev))
                                {
                                    // Trailing backslashes are removed so the names match keys
                                    // built by cutting a path at its device separator.
                                    yield return dev.TrimEnd('\\');
                                }
                            }
                            start = i + 1;
                        }
                    }
                    yield break;
                }

                var nativeErr = Marshal.GetLastWin32Error();
                switch ((uint)nativeErr)
                {
                    case 0x2:     // ERROR_FILE_NOT_FOUND
                    case 0x3:     // ERROR_PATH_NOT_FOUND
                        yield break;

                    case 0x7A:    // ERROR_INSUFFICIENT_BUFFER
                        // Try again with a larger buffer
                        break;

                    default:
                        Log.Error($"{_moduleName}: QueryDosDevice failed for \"{dosDeviceName}\". Error {nativeErr}");
                        yield break;
                }
                // The buffer doubles from 256 characters per retry and stops once it has passed 1M
                // characters, so a persistent insufficient-buffer error cannot loop forever.
                if (bufferLength > (1024 * 1024))
                {
                    Log.Error($"{_moduleName}: QueryDosDeviceW requires too much memory");
                    yield break;
                }

                bufferLength *= 2;
            }
        }

    }
}
