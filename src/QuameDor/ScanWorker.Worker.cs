/*
 * Runs the backscan worker: after the policy is consumed, it loops, running a scan at start when
 * the stored status is not COMPLETE and after that one for each start signal. ScanVolumesAsync
 * walks each volume from its first mount path, deepest mount first, and records progress and
 * errors in the scan configuration. ScanFolderAsync recurses depth first, counts files in a
 * ScanCounts shared by the whole scan, and writes the selected ones to the channel. The
 * FolderTracker holds the finished folders: it is saved as a checkpoint every CheckpointInterval
 * folders and on cancellation, read back on resume, and the checkpoint is deleted when the scan
 * completes.
 */
using System.Threading.Channels;
using MivoRia;
using Serilog;

namespace QuameDor
{
    internal static partial class ScanWorker
    {
        // Folders finished between two saves of the checkpoint.
        private const int CheckpointInterval = 1000;

        /// <summary>
        /// One instance serves a whole scan and is passed down the recursion, so its totals span
        /// all volumes and FoldersSinceCheckpoint keeps counting across volume boundaries.
        /// </summary>
        internal class ScanCounts
        {
            public ulong FilesFound;
            public ulong InterestingFilesFound;
            public int FoldersSinceCheckpoint;
        }

        /// <summary>
        /// Holds one visited folder path per line.
        /// </summary>
        private static string CheckpointPath => Path.Combine(SwellCommon.GetAppDataPath(), "backscan.checkpoint");

        /// <summary>
        /// Runs a backscan at start unless one has completed (a scan left in progress resumes where
        /// its checkpoint ends), then one more each time SignalScanStart is called.
        /// </summary>
        public static Task CreateWorker(ChannelWriter<FileElement> fileWriter, CancellationToken cancellationToken, Configuration configuration)
        {
            return Task.Run(async () =>
            {
                Log.Logger.Information($"{_moduleName}: Started");
                ScanConfiguration scanConfig = configuration.ScanConfig;

                // The policy's extensions and exclusions select the files, so it must be in place first.
                WaitHandle.WaitAny(new[] { FileSelection.PolicyConsumedEvent, cancellationToken.WaitHandle });

                // IN_PROGRESS gives resume and start; COMPLETE gives neither, so the loop first
                // waits for a signal; any other status starts a fresh scan at once.
                bool resume = scanConfig.GetBackscanStatus() == BackscanStatus.IN_PROGRESS;
                bool start = scanConfig.GetBackscanStatus() != BackscanStatus.COMPLETE;
                try
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        if (!start)
                        {
                            await _scanStartEvent.WaitAsync(cancellationToken);
                        }
                        // Later iterations wait for a signal; a pass skipped below still uses up
                        // the start.
                        start = false;

                        if (!configuration.SubsystemConfiguration.BackgroundScannerEnabled)
                        {
                            Log.Logger.Information($"{_moduleName}: Background scanning is not enabled");
                            // The resume flag is kept, so a scan left in progress still resumes at
                            // the next signalled pass.
                            continue;
                        }
                        if (!scanConfig.ShouldScanVolumes())
                        {
                            Log.Logger.Information($"{_moduleName}: Volume scanning is turned off");
                            // DISABLED is neither COMPLETE nor IN_PROGRESS, so the next start of
                            // the worker begins a fresh scan.
                            scanConfig.SetBackscanStatus(BackscanStatus.DISABLED);
                            continue;
                        }

                        await ScanVolumesAsync(fileWriter, scanConfig, resume, cancellationToken);
                        // Only the first pass can resume; every signalled scan after it starts
                        // from an empty tracker.
                        resume = false;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Ends the worker whether cancellation came during the wait or the scan;
                    // ScanVolumesAsync has already saved its checkpoint.
                    Log.Logger.Information($"{_moduleName}: Operation cancelled.");
                }
            }, cancellationToken);
        }

        private static async Task ScanVolumesAsync(ChannelWriter<FileElement> fileWriter, ScanConfiguration scanConfig, bool resume, CancellationToken cancellationToken)
        {
            Dictionary<string, List<string>> mappings = GetVolumeMappings();
            // On resume the tracker starts with the checkpoint's folders, so ScanFolderAsync
            // returns at once for each of them.
            FolderTracker tracker = new FolderTracker(resume ? LoadCheckpoint() : null);
            if (resume)
            {
                Log.Logger.Information($"{_moduleName}: Resuming backscan of {mappings.Count} volumes");
            }
            else
            {
                Log.Logger.Information($"{_moduleName}: Starting backscan of {mappings.Count} volumes");
                scanConfig.SetBackscanStarted(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                scanConfig.SetBackscanEndTime(null);
                scanConfig.SetTotalVolumes(mappings.Count);
                scanConfig.SetVolumesCompleteCount(0);
                // A scan left by a stop resumes with the volumes this scan has finished, not an earlier one's.
                foreach (string volume in mappings.Keys)
                {
                    scanConfig.MarkVolumeScanError(volume, "Not scanned yet");
                }
                scanConfig.SetBackscanStatus(BackscanStatus.IN_PROGRESS);
                ForwarderEventsQueue.GetInstance().AddAuditLogBackscanStarted();
                PerformanceCounters.Increment(PerformanceCounters.CounterType.ScanStarts);
            }

            // Folders where other volumes or file systems are mounted are left to their own scan.
            var mountPoints = new HashSet<string>(mappings.Values.SelectMany(p => p).Concat(DriveInfo.GetDrives().Select(d => d.Name))
                .Select(TrimSeparator), StringComparer.OrdinalIgnoreCase);

            // Counts start at zero on resume too, so the completion audit reports only what this
            // run found.
            ScanCounts counts = new ScanCounts();
            try
            {
                // Deepest mount first: a volume's walk marks its root visited, which would hide the
                // volumes mounted below it from their own walk.
                foreach (var (volume, paths) in mappings.OrderByDescending(m => m.Value.Count == 0 ? 0 : m.Value[0].Length))
                {
                    // Ordering example: mounts at "/" and "/mnt/data" give keys 1 and 9, so
                    // /mnt/data is walked first; unmounted volumes get key 0 and come last.
                    if (resume && scanConfig.IsVolumeScanComplete(volume))
                    {
                        continue;
                    }
                    if (paths.Count == 0)
                    {
                        scanConfig.MarkVolumeScanError(volume, "Volume is not mounted");
                        continue;
                    }

                    Log.Logger.Information($"{_moduleName}: Scanning volume {volume} at {paths[0]}");
                    // Every other mount point stays in the set, so the walk starts at this
                    // volume's root but does not enter another volume.
                    var skipFolders = new HashSet<string>(mountPoints, StringComparer.OrdinalIgnoreCase);
                    skipFolders.Remove(TrimSeparator(paths[0]));
                    try
                    {
                        // Only the first mount path is walked; the other paths of a volume are
                        // reached only if they lie below it.
                        await ScanFolderAsync(paths[0], fileWriter, tracker, skipFolders, counts, cancellationToken);
                        scanConfig.MarkVolumeScanComplete(volume);
                        scanConfig.IncrementVolumesCompleteCount();
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // Only this volume is marked failed and the loop moves on, so the scan can
                        // still end COMPLETE.
                        Log.Logger.Error($"{_moduleName}: Scan of volume {volume} failed: {e.Message}");
                        scanConfig.MarkVolumeScanError(volume, e.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The scan stays IN_PROGRESS and resumes from here at the next start.
                SaveCheckpoint(tracker);
                // The rethrow reaches CreateWorker's catch, which ends the worker without marking
                // the scan complete.
                throw;
            }

            // Reached once every volume has been tried, failed and unmounted ones included.
            scanConfig.SetBackscanStatus(BackscanStatus.COMPLETE);
            scanConfig.SetBackscanTimeComplete(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            scanConfig.SetBackscanEndTime(DateTime.UtcNow);
            if (File.Exists(CheckpointPath))
            {
                File.Delete(CheckpointPath);
            }
            ForwarderEventsQueue.GetInstance().AddAuditLogBackscanCompleted(counts.FilesFound, counts.InterestingFilesFound);
            PerformanceCounters.Increment(PerformanceCounters.CounterType.ScanCompletes);
            Log.Logger.Information($"{_moduleName}: Backscan complete, {counts.FilesFound} files found, {counts.InterestingFilesFound} forwarded");
        }

        /// <summary>
        /// Forwards the files under folder that FileSelection selects for backscan. A folder is
        /// marked visited in the tracker once all below it is done, and visited folders are skipped.
        /// </summary>
        internal static async Task ScanFolderAsync(string folder, ChannelWriter<FileElement> fileWriter, FolderTracker tracker,
            ISet<string> skipFolders, ScanCounts counts, CancellationToken cancellationToken)
        {
            // Folders restored from a checkpoint return here unlisted, so their files are neither
            // counted nor forwarded again.
            if (tracker.IsFolderVisited(folder))
            {
                return;
            }

            // Hidden and system files are scanned too; links are not followed.
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            List<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options).ToList();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Logger.Debug($"{_moduleName}: Cannot list {folder}: {e.Message}");
                // The folder is not marked visited, so a resumed scan tries to list it again.
                return;
            }

            foreach (FileSystemInfo entry in entries)
            {
                // Stops between entries; WriteAsync below also observes the token while it waits.
                cancellationToken.ThrowIfCancellationRequested();
                if (entry is DirectoryInfo)
                {
                    // Entries are compared by full path against the trimmed mount points, ignoring
                    // case.
                    if (!skipFolders.Contains(entry.FullName))
                    {
                        await ScanFolderAsync(entry.FullName, fileWriter, tracker, skipFolders, counts, cancellationToken);
                    }
                    continue;
                }

                // Every non-folder entry counts, whether or not it is forwarded.
                counts.FilesFound++;
                if (FileSelection.ShouldForwardBackscan(entry.FullName, out bool isKnownFileType))
                {
                    counts.InterestingFilesFound++;
                    // Waits while the channel has no room, which paces the walk to the consumer.
                    await fileWriter.WriteAsync(new FileElement
                    {
                        SourceFilename = entry.FullName,
                        Filename = entry.FullName,
                        Source = FileElementSource.Scan,
                        IsKnownFileType = isKnownFileType,
                    }, cancellationToken);
                }
            }

            // A folder is marked only after all its subfolders finish, so a checkpoint never lists
            // a partly done folder; one interrupted midway is walked again in full on resume, and
            // its files may be forwarded twice.
            tracker.MarkFolderAsVisited(folder);
            // With CheckpointInterval at 1000, the 1000th, 2000th and later finished folders each
            // trigger a save.
            if (++counts.FoldersSinceCheckpoint >= CheckpointInterval)
            {
                counts.FoldersSinceCheckpoint = 0;
                SaveCheckpoint(tracker);
            }
        }

        /// <summary>
        /// "C:\" becomes "C:" and "/mnt/data/" becomes "/mnt/data"; "/" would trim to empty, so it
        /// is returned unchanged.
        /// </summary>
        private static string TrimSeparator(string path)
        {
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length == 0 ? path : trimmed;
        }

        /// <summary>
        /// A failed save is only logged and the scan goes on, so a later resume uses the last saved
        /// checkpoint, if any.
        /// </summary>
        private static void SaveCheckpoint(FolderTracker tracker)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CheckpointPath));
                File.WriteAllLines(CheckpointPath, tracker.GetVisitedPaths());
            }
            catch (Exception e)
            {
                Log.Logger.Warning($"{_moduleName}: Cannot save the scan checkpoint: {e.Message}");
            }
        }

        private static IEnumerable<string> LoadCheckpoint()
        {
            try
            {
                // The tracker gives full paths; a path saved without the leading separator of a
                // Unix root (as older checkpoints hold them) is taken from "/".
                return File.ReadAllLines(CheckpointPath)
                    .Select(p => Path.IsPathRooted(p) ? p : Path.DirectorySeparatorChar + p).ToList();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A missing file raises FileNotFoundException, an IOException, so a resume without
                // a checkpoint gives the tracker null.
                Log.Logger.Information($"{_moduleName}: No scan checkpoint: {e.Message}");
                return null;
            }
        }
    }
}
