using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Serilog;

namespace QuameDor
{
    /// <summary>
    /// Receives the driver's realtime records and forwards the files they name to the realtime
    /// channel. The name cache, shared with ETW, keeps a file seen again soon after from being
    /// forwarded twice; it is forwarded once more when it has been quiet for a while.
    /// </summary>
    public class RealtimeWorker
    {
        private static readonly string _moduleName = "RealtimeWorker";
        private static RealtimeWorker _instance = null;

        private static readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan _nameCacheQuietTime = TimeSpan.FromSeconds(10);

        // Byte offsets of the fields of the records, as laid out in RealtimeEvent.cs.
        private const int BaseSize = 24;
        private const int CreatedCbFileIdentifier = 40, CreatedFileIdentifier = 44, CreatedFilenameLength = 60, CreatedFilename = 64;
        private const int ModifiedCbFileIdentifier = 44, ModifiedFileIdentifier = 48, ModifiedFilenameLength = 64, ModifiedFilename = 68;
        // TraceAssert: LineNumber, FunctionNameLength and AssertClauseLength (bytes), then both
        // UTF-16 strings.
        private const int AssertLineNumber = 24, AssertFunctionNameLength = 28, AssertClauseLength = 32, AssertNames = 36;

        private class NameCacheEntry
        {
            public string Name;
            public byte[] FileId;
            public DateTime LastSeen;
            public DateTime LastWrite;
            public bool Pending;
        }

        private readonly ChannelWriter<FileElement> _fileQ;
        private readonly IntPtr _serviceHandle;
        private readonly CancellationToken _cancellationToken;
        private readonly LruCache<NameCacheEntry> _nameCache = new LruCache<NameCacheEntry>(!OperatingSystem.IsWindows());
        // Kept in a field so the delegate lives as long as the driver may call it.
        private readonly DriverLibrary.EventCallback _eventCallback;
        private string _syncedExtensions = null;

        private RealtimeWorker(ChannelWriter<FileElement> fileQ, IntPtr serviceHandle, CancellationToken cancellationToken)
        {
            _fileQ = fileQ;
            _serviceHandle = serviceHandle;
            _cancellationToken = cancellationToken;
            _eventCallback = OnDriverEvent;
        }

        public static Task<RealtimeWorker> CreateWorker(ChannelWriter<FileElement> fileQ, IntPtr serviceHandle, CancellationToken cancellationToken)
        {
            var worker = new RealtimeWorker(fileQ, serviceHandle, cancellationToken);
            _instance = worker;
            return Task.Run(async () =>
            {
                await worker.Worker();
                return worker;
            });
        }

        /// <summary>
        /// The instance whose name cache is read; one is made if no worker was created yet.
        /// </summary>
        public static RealtimeWorker GetReadInstance()
        {
            if (_instance == null)
            {
                Interlocked.CompareExchange(ref _instance, new RealtimeWorker(null, IntPtr.Zero, CancellationToken.None), null);
            }

            return _instance;
        }

        /// <summary>
        /// True when the file should be forwarded now: it is not in the cache, it was replaced
        /// (another file id) or its last sighting is old. Otherwise it is forwarded later, once
        /// quiet, if it was written since it was cached.
        /// </summary>
        public bool CheckNameCache(string name, byte[] fileId, FileElementSource source)
        {
            DateTime now = DateTime.UtcNow;
            DateTime lastWrite = File.GetLastWriteTimeUtc(name);
            _nameCache.Lock();
            try
            {
                if (_nameCache.CacheGet(name, out NameCacheEntry entry, false)
                    && SameFileId(entry.FileId, fileId) && (now - entry.LastSeen) < _nameCacheQuietTime)
                {
                    entry.LastSeen = now;
                    entry.Pending |= entry.LastWrite != lastWrite;
                    Log.Logger.Verbose($"{_moduleName}: {source} name cache hit for {name}");
                    return false;
                }

                _nameCache.CachePut(name, new NameCacheEntry { Name = name, FileId = fileId, LastSeen = now, LastWrite = lastWrite }, false);
                return true;
            }
            finally
            {
                _nameCache.Unlock();
            }
        }

        private static bool SameFileId(byte[] a, byte[] b)
        {
            return (a == null || b == null) ? a == b : a.AsSpan().SequenceEqual(b);
        }

        private async Task Worker()
        {
            Log.Logger.Information($"{_moduleName}: Starting, service handle 0x{_serviceHandle:x}");
            Task receiver = null;
            var driver = DriverConnection.GetInstance();

            while (!_cancellationToken.IsCancellationRequested)
            {
                if (driver.IsDriverAllowedToRun())
                {
                    // A disconnected handle never receives again: close it so it is reopened.
                    if (receiver != null && receiver.IsCompleted)
                    {
                        driver.CloseDriverConnection();
                        receiver = null;
                    }

                    if (receiver == null && driver.OpenDriverConnectionIf() == (uint)DriverLibrary.ReturnCodes.ERROR_SUCCESS)
                    {
                        _syncedExtensions = null;
                        SyncExtensionsIf(driver);
                        receiver = Task.Run(() => Receive(driver));
                    }
                    else if (receiver != null)
                    {
                        SyncExtensionsIf(driver);
                    }
                }
                else if (receiver != null)
                {
                    Log.Logger.Information($"{_moduleName}: Driver no longer allowed, disconnecting");
                    driver.CancelRetrieveEventsCallback();
                    await receiver;
                    driver.CloseDriverConnection();
                    receiver = null;
                }

                await ForwardQuietNames();

                try
                {
                    await Task.Delay(_pollInterval, _cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }

            // The token is cancelled: break the wait in the driver.
            if (receiver != null)
            {
                driver.CancelRetrieveEventsCallback();
                await receiver;
                driver.CloseDriverConnection();
            }

            Log.Logger.Information($"{_moduleName}: Exiting");
        }

        /// <summary>
        /// Sends the policy's extensions when they changed. An empty list is not sent: the driver
        /// would report no file at all.
        /// </summary>
        private void SyncExtensionsIf(DriverConnection driver)
        {
            string extensions = string.Join(";", FileSelection.GetInstance().CopyExtension());
            if (extensions.Length > 0 && extensions != _syncedExtensions && driver.SWSyncExtensions(extensions))
            {
                _syncedExtensions = extensions;
            }
        }

        private void Receive(DriverConnection driver)
        {
            Log.Logger.Information($"{_moduleName}: Receiving driver events");
            uint result = driver.RetrieveEvents(_eventCallback);
            GC.KeepAlive(_eventCallback);
            Log.Logger.Information($"{_moduleName}: Stopped receiving driver events ({result})");
        }

        /// <summary>
        /// Forwards the names seen again while cached once they have been quiet, and drops the
        /// quiet entries.
        /// </summary>
        private async Task ForwardQuietNames()
        {
            DateTime now = DateTime.UtcNow;
            var names = _nameCache.GetList(
                entry => entry.Pending && (now - entry.LastSeen) >= _nameCacheQuietTime,
                entry => entry.Pending = false,
                entry => (entry.Name, entry.FileId),
                entry => (now - entry.LastSeen) >= _nameCacheQuietTime);

            foreach (var (name, fileId) in names)
            {
                if (FileSelection.ShouldForwardRealtime(name, fileId, out _))
                {
                    try
                    {
                        await _fileQ.WriteAsync(new FileElement { Filename = name, FileIdentifier = fileId, Source = FileElementSource.Namecache }, _cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the driver's thread; the record is valid only during the call, so it is copied
        /// first. No exception may leave this method into native code.
        /// </summary>
        private void OnDriverEvent(IntPtr agentEvent)
        {
            try
            {
                int size = Marshal.ReadInt32(agentEvent);
                if (size < BaseSize)
                {
                    Log.Logger.Error($"{_moduleName}: Record too small ({size})");
                    return;
                }

                byte[] record = new byte[size];
                Marshal.Copy(agentEvent, record, 0, size);
                ProcessRecord(record);
            }
            catch (OperationCanceledException)
            {
                Log.Logger.Debug($"{_moduleName}: EventCallback - Operation was cancelled");
            }
            catch (Exception e)
            {
                Log.Logger.Error($"{_moduleName}: Failed to process a driver record: {e.Message}");
            }
        }

        private void ProcessRecord(byte[] record)
        {
            RealtimeEvent header = MemoryMarshal.Read<RealtimeEvent>(record);
            switch ((RealtimeEventType)header.Type)
            {
                case RealtimeEventType.FileCreated:
                    ForwardFile(ReadString(record, CreatedFilenameLength, CreatedFilename),
                        ReadFileId(record, CreatedCbFileIdentifier, CreatedFileIdentifier));
                    break;
                case RealtimeEventType.FileWritten:
                case RealtimeEventType.FileModified:
                    ForwardFile(ReadString(record, ModifiedFilenameLength, ModifiedFilename),
                        ReadFileId(record, ModifiedCbFileIdentifier, ModifiedFileIdentifier));
                    break;
                case RealtimeEventType.TraceAssert:
                    int functionLength = BitConverter.ToInt32(record, AssertFunctionNameLength);
                    ForwarderEventsQueue.GetInstance().AddAlertTraceAssert(
                        Encoding.Unicode.GetString(record, AssertNames, functionLength),
                        BitConverter.ToUInt32(record, AssertLineNumber),
                        Encoding.Unicode.GetString(record, AssertNames + functionLength, BitConverter.ToInt32(record, AssertClauseLength)));
                    break;
                default:
                    Log.Logger.Verbose($"{_moduleName}: Ignoring record {header.SequenceNumber} of type {header.Type}");
                    break;
            }
        }

        private static string ReadString(byte[] record, int lengthOffset, int offset)
        {
            return Encoding.Unicode.GetString(record, offset, BitConverter.ToInt32(record, lengthOffset));
        }

        private static byte[] ReadFileId(byte[] record, int lengthOffset, int offset)
        {
            int length = BitConverter.ToInt32(record, lengthOffset);
            return length > 0 ? record.AsSpan(offset, length).ToArray() : null;
        }

        private void ForwardFile(string driverName, byte[] fileId)
        {
            string fileName = FileNormalize.NormalizeName(driverName);
            if (!FileSelection.ShouldForwardRealtime(fileName, fileId, out _) || !CheckNameCache(fileName, fileId, FileElementSource.Realtime))
            {
                return;
            }

            Log.Logger.Debug($"{_moduleName}: Forwarding {fileName}");
            // Blocks the driver's thread while the channel is full, so events are slowed, not lost.
            _fileQ.WriteAsync(new FileElement { Filename = fileName, FileIdentifier = fileId, Source = FileElementSource.Realtime }, _cancellationToken)
                .AsTask().GetAwaiter().GetResult();
        }
    }
}
