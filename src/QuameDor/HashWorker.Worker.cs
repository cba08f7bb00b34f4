using System.Security.Cryptography;
using System.Threading.Channels;
using MivoRia;
using Serilog;

namespace QuameDor
{
    internal static partial class HashWorker
    {
        /// <summary>
        /// Hashes each file read from fileReader and writes it to hashWriter. A file that cannot
        /// be opened is written to requeue when one is given (realtime files go to the scan
        /// queue for a later try), else counted as a scan error.
        /// </summary>
        public static Task CreateWorker(ChannelReader<FileElement> fileReader, ChannelWriter<FileElement> requeue,
            ChannelWriter<HashElement> hashWriter, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                Log.Logger.Information($"{_moduleName}: Started");
                try
                {
                    await foreach (FileElement fileElement in fileReader.ReadAllAsync(cancellationToken))
                    {
                        HashElement hashElement;
                        try
                        {
                            hashElement = await HashFileAsync(fileElement, cancellationToken);
                        }
                        catch (IOException e) when (requeue != null)
                        {
                            Log.Logger.Debug($"{_moduleName}: Requeueing {fileElement.Filename}: {e.Message}");
                            await requeue.WriteAsync(fileElement, cancellationToken);
                            continue;
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        {
                            Log.Logger.Information($"{_moduleName}: Failed to hash {fileElement.Filename}: {e.Message}");
                            PerformanceCounters.Increment(PerformanceCounters.CounterType.FileScanErrors);
                            continue;
                        }

                        if (hashElement != null)
                        {
                            PerformanceCounters.Increment(PerformanceCounters.CounterType.FileScans);
                            await hashWriter.WriteAsync(hashElement, cancellationToken);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Logger.Information($"{_moduleName}: Operation cancelled.");
                }
                Log.Logger.Information($"{_moduleName}: Stopped");
            }, cancellationToken);
        }

        /// <summary>
        /// Null when the file went away or is a native image left out by configuration.
        /// </summary>
        private static async Task<HashElement> HashFileAsync(FileElement fileElement, CancellationToken cancellationToken)
        {
            // The element may name a file renamed since it was queued; its id finds the new name.
            if (!FileSelection.GetFileInfo(fileElement.Filename, fileElement.FileIdentifier, out FileInfo fileInfo))
            {
                return null;
            }
            string filename = fileInfo.FullName;

            // With the driver connected the file is held unchanged while it is read.
            FileLocker locker = DriverConnection.GetInstance().SWLockFileAllowConcurrentReaders(filename);
            try
            {
                using FileStream stream = SwellFileStreamFactory.SequentialReaderFactory(filename);
                byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
                ResolveFileOrigin(stream, out var fileOrigin);

                if (!ShouldReportDotNetFile(stream, filename))
                {
                    return null;
                }

                Log.Logger.Verbose($"{_moduleName}: Hashed {filename}");
                return new HashElement
                {
                    Filename = filename,
                    Sha256 = HashToString(hash),
                    FileOrigin = fileOrigin,
                };
            }
            finally
            {
                locker?.Unlock();
            }
        }

        /// <summary>
        /// Records .NET files by MVID. A native image whose IL assembly was seen is left out when
        /// SkipDotNetNativeImages is set; one without (orphaned) is reported.
        /// </summary>
        private static bool ShouldReportDotNetFile(FileStream stream, string filename)
        {
            ClrMetadataReader.ClrMetadata clrMetadata;
            try
            {
                stream.Position = 0;
                if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z' || !ClrMetadataReader.ExtractMetadata(stream, out clrMetadata))
                {
                    return true;
                }
            }
            catch (BadImageFormatException)
            {
                return true;
            }

            if (!clrMetadata.isNGenImage)
            {
                if (_dotNetFilesByMvid.TryAdd(clrMetadata.MVID, filename))
                {
                    PerformanceCounters.Increment(PerformanceCounters.CounterType.DotNetFilesAdded);
                }
                return true;
            }

            if (_nativeImageMvids.TryAdd(filename, clrMetadata.MVID))
            {
                PerformanceCounters.Increment(PerformanceCounters.CounterType.DotNetNativeImagesAdded);
            }
            if (_dotNetFilesByMvid.TryGetValue(clrMetadata.MVID, out string ilFile))
            {
                PerformanceCounters.Increment(PerformanceCounters.CounterType.DotNetFileHashLookupHits);
                if (RegistryConfiguration.Instance.GetSkipDotNetNativeImages())
                {
                    PerformanceCounters.Increment(PerformanceCounters.CounterType.DotNetNativeImagesFiltered);
                    Log.Logger.Write(RegistryConfiguration.Instance.GetNativeImagesLogLevel(), $"{_moduleName}: Native image {filename} of {ilFile} filtered");
                    return false;
                }
                return true;
            }

            PerformanceCounters.Increment(PerformanceCounters.CounterType.DotNetOrphanedNativeImagesReported);
            Log.Logger.Write(RegistryConfiguration.Instance.GetNativeImagesLogLevel(), $"{_moduleName}: Orphaned native image {filename} reported");
            return true;
        }
    }
}
