using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Serilog;

using QuameDor.ApiModels;

namespace QuameDor
{
    // Maintains a concurrent collection of File Store Records that represent files seen on the host.
    // PendingFileActionRecords are a snapshot state of a File Store Record and only kept while alive.
    // The file action serverside and results to be sent back to the server are only valid while the file store record is unchanged.
    // Note that to ensure that removed file records are expired the clients should always return remember_until.

    internal class FileStore
    {
        // FileStoreRecord holds the action and important metadata for a file sighted on the endpoint.

        // Records start life in the unreported queue, and move as states change.
        // unreported -> reported
        // unreported -> destroyed
        // reported -> destroyed

        public class FileStoreRecord
        {
            /// <summary>
            /// Zero means unreported. Non-zero values are remember_until times, compared against
            /// the currentTimestamp passed to RemoveExpiredFileRecords.
            /// </summary>
            public ulong validThroughTimestamp = 0;                                                 // Timestamp used to drive file lifetime and expiration
            public ulong uploadFailed = 0;                                                          // Number of times the file upload for this record failed

            public FileStoreRecord(FileDescriptor file)
            {
                FilePath = file.FilePath;
                ExpectedAttributes = file.ExpectedAttributes;
                FileOriginDetails = file.FileOriginDetails;
            }

            public string FilePath { get; set; }                                                    // fully qualified file path
            public ExpectedAttributes ExpectedAttributes { get; set; }                              // file Attributes
            public FileOrigin FileOriginDetails { get; set; }                                       // Store web origin details, if any
            /// <summary>
            /// Starts true so that a record not yet in the map is never removed from it.
            /// AttachNameCacheEntryLocked clears the flag.
            /// </summary>
            public bool detached = true;                                                            // Mark that we removed this record from the name cache
            public LinkedListNode<FileStoreRecord> reportedListNode { get; set; }                   // null or pointer to node in reported records list
            public LinkedListNode<FileStoreRecord> unreportedListNode { get; set; }                 // null or pointer to node in unreported records list

            public FileDescriptor toFileDescriptor()
            {
                // The descriptor is built with a null action, and only the path, attributes and
                // origin are copied.
                var fileDescriptor = new FileDescriptor(null); // create without action
                fileDescriptor.FilePath = FilePath;
                fileDescriptor.ExpectedAttributes = ExpectedAttributes;
                fileDescriptor.FileOriginDetails = FileOriginDetails;
                return fileDescriptor;
            }
        }

        private Dictionary<string, FileStoreRecord> fileCollection = new Dictionary<string, FileStoreRecord>(); // Dictionary of all records by filepath.
        private Dictionary<string, PendingFileActionRecord> pendingFileActionRecords = new Dictionary<string, PendingFileActionRecord>(); // Actions/state to be sent to the server
        private readonly ReaderWriterLockSlim fileLock = new ReaderWriterLockSlim();            // Record Lock - required for any changes to the Records
        
        // LinkedLists to partition records based on whether they have been reported or not, allowing them to be fetched in groups.
        // FileRecords belong to only one list and node pointers are kept to allow quick removal
        private LinkedList<FileStoreRecord> reportedRecords = new LinkedList<FileStoreRecord>();    // File Records for files who have been reported to the server
        private LinkedList<FileStoreRecord> unreportedRecords = new LinkedList<FileStoreRecord>();  // File Records for files who have NOT been reported to the server
        
        private readonly uint maxRetriesForFailedUploads = 5; // Maximum times for upload attempts per file if the upload fails

        private static String GetHashString(List<Dictionary<String, String>> Identifiers)
        {
            string hashString = null;

            foreach (var Identifier in Identifiers)
            {
                // On a miss, TryGetValue resets hashString to null, so null is returned when no
                // dictionary has a sha256. The first dictionary that has one wins.
                if (Identifier.TryGetValue("sha256", out hashString))
                {
                    break;
                }
            }
            return hashString;
        }

        private static bool CanKeepExistingFileOrigin(FileOrigin existingFileOrigin, FileOrigin newFileOrigin)
        {
            // A sighting without origin details never forces a replacement, because the stored
            // origin is kept either way.
            if (null == newFileOrigin) { return true; } // Origin info already recorded
            if (null == existingFileOrigin) { return false; } // We had no origin details, we'll change the file record anyway.
            return existingFileOrigin == newFileOrigin; // Origin info may be changed, so check.
        }

        private static bool CoalesceFileRecords(FileStoreRecord existingRecord, FileSightingEvent fileEvent)
        {
            // A duplicate is recognised only for a create event with the same sha256 whose origin
            // would not change. Any other event replaces the record.
            if ((fileEvent.SightingContext == FileSightingEvent.Create)
                && (GetHashString(existingRecord.ExpectedAttributes.Identifiers) == GetHashString(fileEvent.FileDescriptor.ExpectedAttributes.Identifiers))
                && (CanKeepExistingFileOrigin(existingRecord.FileOriginDetails, fileEvent.FileDescriptor.FileOriginDetails)))
            {
                Log.Logger.Verbose($"File store: Skipping duplicate file record " + existingRecord.FilePath);
                return true;
            }
            return false;
        }

        private void AttachNameCacheEntryLocked(FileStoreRecord fileRecord)
        {
            fileRecord.detached = false;
            // The map holds one record per path. Any previous record must be detached first, or it
            // is left marked attached while no longer reachable from the map.
            fileCollection[fileRecord.FilePath] = fileRecord;
        }

        private void DetachNameCacheEntryLocked(FileStoreRecord fileRecord)
        {
            // The detached flag makes detaching idempotent. It also stops a stale record from
            // removing the map entry of a newer record with the same path, which is stored under
            // the same key.
            if (fileRecord.detached == false)
            {
                fileCollection.Remove(fileRecord.FilePath);
                fileRecord.detached = true;
            }
        }


        // Remove a Reported File - used when the record has no references, and it has already been reported.
        private void PurgeReportedFileRecordLocked(FileStoreRecord fileRecord)
        {
            if (null != fileRecord.unreportedListNode)
            {
                Log.Logger.Error("FileStore::PurgeReportedFileRecordLocked - Unreported record exists for " + fileRecord.FilePath);
            }

            if (null != fileRecord.reportedListNode)
            {
                if (0 == fileRecord.validThroughTimestamp)
                {
                    Log.Logger.Error("FileStore::PurgeReportedFileRecordLocked - Unreported record in found in the reported list for " + fileRecord.FilePath);
                }
                reportedRecords.Remove(fileRecord.reportedListNode);
                fileRecord.reportedListNode = null;
            }
            else
            {
                Log.Logger.Error("FileStore::PurgeReportedFileRecordLocked - Reported record not found on the list for " + fileRecord.FilePath);
            }
            DetachNameCacheEntryLocked(fileRecord);
        }

        // Remove an Unreported File - used when the record has no references and has not been reported.
        private void PurgeUnreportedFileRecordLocked(FileStoreRecord fileRecord)
        {
            if (null != fileRecord.reportedListNode)
            {
                Log.Logger.Error("FileStore::PurgeUnreportedFileRecordLocked - Reported record exists for " + fileRecord.FilePath);
            }

            if (null != fileRecord.unreportedListNode)
            {
                unreportedRecords.Remove(fileRecord.unreportedListNode);
                fileRecord.unreportedListNode = null;
            }
            else
            {
                Log.Logger.Error("FileStore::PurgeUnreportedFileRecordLocked - Unreported record not found on the list for " + fileRecord.FilePath);
            }
            DetachNameCacheEntryLocked(fileRecord);
        }


        // Do we have 'too many' file records to cache?
        private bool IsMaxFileRecordLimitReached() 
        {
            // While this returns false, replaced unreported records are always detached and never
            // purged.
            return false;
        }

        // Detach an Unreported File from the name cache, keeping it on the unreported list.
        private void DetachUnreportedFileRecordLocked(FileStoreRecord fileRecord)
        {
            if (null != fileRecord.reportedListNode)
            {
                Log.Logger.Error("FileStore::DetachUnreportedFileRecordLocked - Reported record exists for " + fileRecord.FilePath);
            }

            DetachNameCacheEntryLocked(fileRecord);
        }

        // Get a valid record from the filestore, or null if not found
        private FileStoreRecord GetFileRecordLocked(FileDescriptor file)
        {
            FileStoreRecord existingFileRecord = null;

            try
            {
                if (fileCollection.TryGetValue(file.FilePath, out var storedRecord))
                {
                    if(null != storedRecord)
                    {
                        // When neither identifier list has a sha256, both hashes are null and
                        // compare equal, so the stored record is returned.
                        if (GetHashString(storedRecord.ExpectedAttributes.Identifiers) == GetHashString(file.ExpectedAttributes.Identifiers))
                        {
                            existingFileRecord = storedRecord;
                        }
                        // else it's a stale record with the same file name. The file was changed and we didn't see (or somehow missed) the unlink.
                        // We'll just leave this on the list to be removed with the remember_until expiry when it times out.
                    }
                }
                else
                {
                    Log.Logger.Warning($"File store: File record not found for {file.FilePath}");
                }
            }
            catch (Exception e)
            {
                Log.Logger.Error($"File store: Exception while adding file record {file.FilePath}: {e.Message} {e.StackTrace}");
            }
            return existingFileRecord;
        }


        // Add a new (unreported) file record.
        private bool ProcessFileEventLocked(FileSightingEvent fileEvent, bool forceNewRecord)
        {
            try
            {
                FileOrigin priorFileOriginDetails = null;

                // See if we have/had a record for this file path, and drop it
                if (fileCollection.TryGetValue(fileEvent.FileDescriptor.FilePath, out var existingFileRecord))
                {
                    // forceNewRecord skips the duplicate check, so a matching create still
                    // replaces the stored record.
                    if(!forceNewRecord && CoalesceFileRecords(existingFileRecord, fileEvent))
                    {
                        return false;
                    }

                    priorFileOriginDetails = existingFileRecord.FileOriginDetails;

                    // validThroughTimestamp doubles as the list marker. Zero means the record is
                    // on the unreported list, and any other value means it is on the reported
                    // list. Every move between the lists must keep these two in step.
                    if (0 < existingFileRecord.validThroughTimestamp)
                    {
                        // File record has already been reported - remove it now, the remember_until expiry will clean the report list
                        // This will allow the record to be reused by a duplicate server file event.
                        PurgeReportedFileRecordLocked(existingFileRecord);
                    }
                    else if(IsMaxFileRecordLimitReached())
                    {
                        // The file record is an unreported check, and we have or will cache too many file records, so it's time to purge the record
                        PurgeUnreportedFileRecordLocked(existingFileRecord);
                    }
                    else
                    {
                        // The file record is an unreported check, clients are going to check - so we need to keep it in the cache, but drop it from the name map.
                        DetachUnreportedFileRecordLocked(existingFileRecord);
                    }
                }

                // Only create events with a known hash get a new record.
                if ((fileEvent.SightingContext != FileSightingEvent.Create)
                    || (fileEvent.FileDescriptor.ExpectedAttributes == null)
                    || String.IsNullOrEmpty(GetHashString(fileEvent.FileDescriptor.ExpectedAttributes.Identifiers)))
                {
                    return false;
                }

                // Now add and insert the new file record to the tail of the unreportedRecords list and updated the lookup map
                var fileRecord = new FileStoreRecord(fileEvent.FileDescriptor);
                // Leave timestamp as 0 to indicate unreported.
                fileRecord.validThroughTimestamp = 0;

                // Preserve web origin details if we updated the file details due to client events - this is super useful and shouldn't change.
                if (null != priorFileOriginDetails 
                    && null == fileRecord.FileOriginDetails)
                {
                    fileRecord.FileOriginDetails = priorFileOriginDetails;
                }

                // Append to the tail so that fetches take unreported files in the order they were
                // sighted.
                fileRecord.unreportedListNode = unreportedRecords.AddLast(fileRecord);
                AttachNameCacheEntryLocked(fileRecord);

                Log.Logger.Debug("File store: added " + fileRecord.FilePath + ", Web origin: " + ((fileRecord.FileOriginDetails != null )?"yes":"no") );
            }
            catch (Exception e)
            {
                Log.Logger.Error($"File store: Exception while adding file record {fileEvent.FileDescriptor.FilePath}: {e.Message} {e.StackTrace}");
                return false;
            }
            return true;
        }


        // Adds a number of file records. ForceNewRecord can be used when resyncing due to stack corruption etc. 
        public UInt64 ProcessFileEvents(IReadOnlyCollection<FileSightingEvent> fileEvents, bool forceNewRecord = false)
        {
            UInt64 AddedRecords = 0;
            fileLock.EnterWriteLock();
            try
            {
                foreach (var fileEvent in fileEvents)
                {
                    // Will insert all 'file created' events in FIFO order as unreported
                    if(ProcessFileEventLocked(fileEvent, forceNewRecord))
                    {
                        AddedRecords++;
                    }
                }
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
            return AddedRecords;
        }

        // Removes a record from the reported list, used prior to deletion or appending to the unreported list
        private  void RemoveRecordFromReportedListLocked(FileStoreRecord fileRecord)
        {
            if (null != fileRecord.reportedListNode)
            {
                // A record on the reported list must have a non-zero timestamp and no unreported
                // node. Otherwise the error is logged and the record is still removed.
                if((0 == fileRecord.validThroughTimestamp) || (null != fileRecord.unreportedListNode))
                {
                    Log.Logger.Error("FileStore::RemoveRecordFromReportedListLocked - Unreported record in reported list: " + fileRecord.FilePath);
                }

                reportedRecords.Remove(fileRecord.reportedListNode);
                fileRecord.reportedListNode = null;
            }
        }

        // Removes a record from the unreported list, used prior to deletion or appending to the reported list
        private void RemoveRecordFromUnreportedListLocked(FileStoreRecord fileRecord)
        {
            if (null != fileRecord.unreportedListNode)
            {
                if (0 != fileRecord.validThroughTimestamp)
                {
                    Log.Logger.Error("File store::RemoveRecordFromUnreportedList - Reported record in unreported list: " + fileRecord.FilePath);
                }

                unreportedRecords.Remove(fileRecord.unreportedListNode);
                fileRecord.unreportedListNode = null;
            }
        }

        // Move a record from the reported list to the end of the unreported list
        private void MoveRecordToUnreportedListLocked(FileStoreRecord fileRecord)
        {
            if (null != fileRecord.reportedListNode)
            {
                RemoveRecordFromReportedListLocked(fileRecord);
            }
            else
            {
                Log.Logger.Error("File store::MoveRecordToUnreportedListLocked - Reported list node is missing: " + fileRecord.FilePath);
            }

            if (null == fileRecord.unreportedListNode)
            {
                fileRecord.unreportedListNode = unreportedRecords.AddLast(fileRecord);
            }
            else
            {
                Log.Logger.Error("File store::MoveRecordToUnreportedListLocked - unreportedListNode already exists for " + fileRecord.FilePath);
            }

            // Zero marks the record unreported again, matching its new place on the unreported
            // list.
            fileRecord.validThroughTimestamp = 0;
        }

        // Move a record from the unreported list to the reported list
        private void MoveRecordToReportedListLocked(FileStoreRecord fileRecord, UInt64 newValidThroughTimestamp)
        {
            // If file was removed then the story continues a little differently
            if (null != fileRecord.unreportedListNode)
            {
                // A detached record that is still on the unreported list has been replaced or
                // dropped from the name map. Instead of being reported, it is purged from the
                // list.
                if (fileRecord.detached)
                {
                    // So this is the tricky one, the file is no longer referenced by anything (it's in neither the map nor the unreported list).
                    // E.g. a file was created and deleted between file reporting cycles.
                    // In that case, drop the file on the floor - we are already about to send it the server with a remember_until (which will cause the server to drop it too).
                    // We didn't check it, or report that we did, so the server doesn't need to know.
                    PurgeUnreportedFileRecordLocked(fileRecord);
                    return;
                }
                RemoveRecordFromUnreportedListLocked(fileRecord);
            }
            else
            {
                // A detached record on neither list was already purged, for example by expiry or
                // by a newer sighting. There is nothing to move and no timestamp is set.
                if (fileRecord.detached)
                {
                    if (null != fileRecord.reportedListNode)
                    {
                        Log.Logger.Error("File store::MoveRecordToReportedListLocked - Unreported record in found in the reported list for " + fileRecord.FilePath);
                    }
                    return;
                }
                Log.Logger.Error("File store::MoveRecordToReportedListLocked - Unreported list node is missing: " + fileRecord.FilePath);
            }

            if (null == fileRecord.reportedListNode)
            {
                fileRecord.reportedListNode = reportedRecords.AddLast(fileRecord);
            }
            else
            {
                Log.Logger.Error("File store::MoveRecordToReportedListLocked - reportedListNode already exists for " + fileRecord.FilePath);
            }

            // The timestamp is set only after the record is on the reported list. Every caller in
            // one pass uses the same value, which keeps the list ordered.
            fileRecord.validThroughTimestamp = newValidThroughTimestamp;
        }

        // Moves fetched records to the reported file records list
        // Only applies to pending records that are in the accepted state,
        // i.e. since the records were sent to the server for checking.
        // Sufficient to set the timestamp
        public UInt64 AcceptFetchedUnreportedFileRecords(UInt64 newValidThroughTimestamp, PendingFileActionRecord.RecordState acceptedState = PendingFileActionRecord.RecordState.Acknowledged)
        {
            UInt64 movedRecords = 0;

            // Zero is reserved to mean unreported, so a record moved with it would sit on the
            // reported list while looking unreported.
            if (0ul == newValidThroughTimestamp)
            {
                Log.Logger.Error("FileStore::AcceptFetchedUnreportedFileRecords: Invalid argument - timestamp cannot be 0");
                return 0;
            }

            fileLock.EnterWriteLock();
            try
            {
                // generate timestamp ONCE - insert file records into the list to create an 'oldest to newest' check queue for expiry based on remember_until
                foreach (var pendingActionRecord in pendingFileActionRecords.Values)
                {
                    // Records whose reply never arrived stay Allocated. They are skipped and
                    // remain unreported for the next fetch.
                    if (acceptedState == pendingActionRecord.FileRecordState) // only update timestamps for ones that were sent to the client.
                    {
                        // Ok, now we update the record due to expire if needed
                        var fileRecord = pendingActionRecord.FileRecord;

                        // If nothing changed, i.e. same timestamp, then  don't adjust timestamps.
                        if (newValidThroughTimestamp != fileRecord.validThroughTimestamp)
                        {
                            // Records already reported only get a new timestamp and are not moved
                            // within the reported list.
                            if (0 == fileRecord.validThroughTimestamp)
                            {
                                // If the file record not yet on the reported list, move it now.
                                MoveRecordToReportedListLocked(fileRecord, newValidThroughTimestamp);
                            }
                            else
                            {
                                // Otherwise just change the timestamp to reflect the record was checked again since the last fetch.
                                fileRecord.validThroughTimestamp = newValidThroughTimestamp;
                            }

                            // Both moved and re-timestamped records are counted, so the return
                            // value is not the number of list moves.
                            movedRecords++; // increment regardless, fast exit in expiry puts this in the correct location
                        }
                    }
                }

                if (0 < movedRecords)
                {
                    Log.Logger.Verbose($"File store: {movedRecords}/{fileCollection.Count} records updated");
                }
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
            return movedRecords;
        }

        // Process action received from server and update record accordingly
        // Return true if record was updated locally or false if the record was changed/removed locally since fetching.
        public bool ProcessServerAction(FileAction fileAction, out bool uploadPending)
        {
            bool recordUpdated = false;
            uploadPending = false;
            fileLock.EnterWriteLock();
            try
            {
                // See if file record exists for this action use that if possible
                if (pendingFileActionRecords.TryGetValue(fileAction.FilePath, out var pendingFileActionRecord))
                {
                    // The reply is marked Acknowledged even when the upload is refused.
                    // AcceptFetchedUnreportedFileRecords will still move the record to the
                    // reported list.
                    pendingFileActionRecord.FileRecordState = PendingFileActionRecord.RecordState.Acknowledged;
                    var fileRecord = pendingFileActionRecord.FileRecord;
                    // The action name is compared exactly and is case-sensitive, so any other
                    // spelling is not treated as an upload.
                    uploadPending = "UPLOAD" == fileAction.Action; // Update the upload pending status
                    if (uploadPending)
                    {
                        // We're going to client to upload this file, but there's a few ways that this might not happen.
                        // The first is that the file was updated after we requested this upload action.
                        // The second is that the upload fields were not provided.
                        if(fileRecord.detached || (null == fileAction.Fields))
                        {
                            // The file was modified (or removed) since we requested the action from the server, so we will not action this change.
                            uploadPending = false;
                            String hashString = null != fileAction.ExpectedAttributes ? GetHashString(fileAction.ExpectedAttributes.Identifiers) : "<unknown>";
                            Log.Logger.Information($"File store: UPLOAD action was ignored as the file was changed. File: {fileAction.FilePath}, Hash: '{hashString}'");
                        }
                    }
                    Log.Logger.Verbose("File store: Record updated. action: " + fileAction.Action + ", file: " + fileAction.FilePath);
                    
                    recordUpdated = true;
                    return recordUpdated;
                }
                Log.Logger.Warning($"File store: pending file record not found for {fileAction.FilePath}");
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
            return recordUpdated;
        }

        // Returns true if unreported file records are available to send to the server
        public bool UnreportedFileRecordsExist()
        {
            // Reads the count under the read lock, so it must not be called while this thread
            // holds the write lock.
            return 0 < UnreportedFileRecordCount; // pendingRecords can be empty but still have unreported records to be sent if the pendingRecord list was cleared without update.
        }

        public int UnreportedFileRecordCount
        {
            get {
                fileLock.EnterReadLock();
                try {
                    return unreportedRecords.Count;
                }
                finally
                {
                    fileLock.ExitReadLock();
                }

            }
        }

        public int ReportedFileRecordCount
        {
            get {
                fileLock.EnterReadLock();
                try {
                    return reportedRecords.Count;
                }
                finally
                {
                    fileLock.ExitReadLock();
                }

            }
        }

        public int TotalFileRecordCount
        {
            get {
                fileLock.EnterReadLock();
                try {
                    return unreportedRecords.Count + reportedRecords.Count;
                }
                finally
                {
                    fileLock.ExitReadLock();
                }

            }
        }

        // Returns a List of FileDescriptors for records the server hasn't seen yet (which need actions).
        // We start at the oldest entry and fill until we reach the end or the maximum number of records.
        // We maintain a list of pending file actions - these remain valid until the next fetch.
        public List<FileDescriptor> FetchUnreportedFileRecords(int MaxRecords)
        {
            List<FileDescriptor> fileDescriptors = new List<FileDescriptor>();
            // UnreportedFileRecordsExist takes the read lock itself. It must be called before the
            // write lock is entered, because ReaderWriterLockSlim throws on recursive entry by
            // default.
            if (!UnreportedFileRecordsExist() || (0 == MaxRecords) )
            {
                return fileDescriptors;
            }

            fileLock.EnterWriteLock();
            // Pending actions from the previous fetch are discarded here. Any server reply that
            // arrives later for them is treated as unknown in ProcessServerAction.
            pendingFileActionRecords.Clear();
            try
            {
                foreach (var fileRecord in unreportedRecords)
                {
                    if (0 < fileRecord.validThroughTimestamp)
                    {
                        Log.Logger.Error("File store::FetchUnreportedFileRecords Reported record " + fileRecord.FilePath + " found in unreported record list.");
                        continue; // shouldn't occur, skip.
                    }

                    // The pending map is keyed by path, so it can hold only one record per path. A
                    // second unreported record for the same path means an older detached record
                    // and its replacement are both queued. For example, with A1 (detached), B and
                    // A2 queued, the fetch returns A1 and B and stops at A2. A2 waits until A1
                    // leaves the unreported list.
                    if (pendingFileActionRecords.TryGetValue(fileRecord.FilePath, out var duplicatePendingFileRecord))
                    {
                        // So, we have a situation where duplicate file records exist, and have accumulated more than the batch limit.
                        Log.Logger.Verbose($"File store::FetchUnreportedFileRecords: Fetching halted at {fileDescriptors.Count} due to multiple records detected for the file at {fileRecord.FilePath}");
                        break; // return what we have found so far.
                    }
                    else
                    {
                        // we do not have a pending request/action record for this file yet - add a record and construct a file request.
                        var newPendingFileRecord = new PendingFileActionRecord();
                        newPendingFileRecord.FileRecordState = PendingFileActionRecord.RecordState.Allocated;
                        newPendingFileRecord.FileRecord = fileRecord; // assign
                        fileDescriptors.Add(fileRecord.toFileDescriptor());
                        pendingFileActionRecords.Add(fileRecord.FilePath, newPendingFileRecord);

                        // A MaxRecords below zero never matches this check, so the fetch then
                        // takes every unreported record.
                        if (MaxRecords <= fileDescriptors.Count) // stop when we hit the record limit
                        {
                            break;
                        }
                    }
                 }
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
            return fileDescriptors;
        }

        // Lookup a File Record by Path.
        public bool LookupFileRecord(string filePath, out FileDescriptor fileRecord)
        {
            fileRecord = null;
            fileLock.EnterReadLock();
            try
            {
                if (fileCollection.TryGetValue(filePath, out var storedRecord))
                {
                    // A copy is returned, so callers cannot change the stored record through it.
                    fileRecord = storedRecord.toFileDescriptor();
                }
            }
            finally
            {
                fileLock.ExitReadLock();
            }
            return fileRecord != null;
        }

        // Mark a request as failed
        // The remember_until will cause it to time out on the server.
        // Returns true when the upload will be retried.
        public bool SetFileUploadFailed(FileDescriptor fileRecord)
        {
            bool retry = false;
            fileLock.EnterWriteLock();
            try
            {
                // The lookup returns null when the stored hash differs from the given descriptor.
                // A failure report for a file changed since then is ignored.
                var storedRecord = GetFileRecordLocked(fileRecord);
                if(null != storedRecord)
                {
                    // The count is incremented before the comparison. With a limit of 5, failures
                    // 1 to 4 requeue the file and the 5th does not, so there are at most 5 upload
                    // attempts per record.
                    if (++storedRecord.uploadFailed < maxRetriesForFailedUploads)
                    {
                        // Requeueing resets the timestamp to 0 and appends the record to the end
                        // of the unreported list, so it is fetched again after the files already
                        // waiting.
                        MoveRecordToUnreportedListLocked(storedRecord); // set the record to retry only. 
                        retry = true;
                        Log.Logger.Warning($"File store: File upload for '{storedRecord.FilePath}' failed and will be retried");
                    }
                    else
                    {
                        Log.Logger.Error($"File store: File upload for '{storedRecord.FilePath}' will not be retried as it has exceeded the maximum number of allowed retries: {maxRetriesForFailedUploads}");
                    }
                }
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
            return retry;
        }

        // Remove expired file records.
        // This assumes tha the timestamps are ordered oldest to newest in the list, or we might remove entries early.
        public UInt64 RemoveExpiredFileRecords(UInt64 currentTimestamp)
        {
            UInt64 removedRecords = 0;
            fileLock.EnterWriteLock();
            try
            {
                var fileRecordNode = reportedRecords.First;
                while (fileRecordNode != null)
                {
                    var fileRecord = fileRecordNode.Value; // cache.
                    // Capture the next node before purging, because the purge removes this node
                    // from the list and clears the record's reportedListNode.
                    var nextFileRecordNode = fileRecordNode.Next;
                    // The loop stops at the first record whose timestamp has not yet passed. This
                    // relies on the reported list running oldest to newest; any later record with
                    // an earlier timestamp stays until the records ahead of it expire. A record
                    // that is valid through exactly currentTimestamp is kept.
                    if (fileRecord.validThroughTimestamp >= currentTimestamp)
                    {
                        break; // fast exit
                    }

                    // Purging also drops the path from the name map, unless the record was already
                    // detached by a newer sighting of the same path.
                    PurgeReportedFileRecordLocked(fileRecord); // will assume timestamp > 0 - and not move unreported records by accident
                    removedRecords++;
                    fileRecordNode = nextFileRecordNode;
                }
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
            return removedRecords;
        }


        // Self-test - false positive will loop a lot.
        public bool SelfTest()
        {
            // The read lock keeps writers from changing the map and lists while they are walked.
            fileLock.EnterReadLock();
            try
            {
                // check reported contains timestamp
                foreach (var fileCacheRecord in fileCollection.Values)
                {
                    if(0 == fileCacheRecord.validThroughTimestamp)
                    {
                        if (null != fileCacheRecord.unreportedListNode && null == fileCacheRecord.reportedListNode)
                        {
                            continue;
                        }
                        else
                        {
                            Log.Logger.Error($"File store::SelfTest {fileCacheRecord.FilePath} has timestamp 0 but reported={fileCacheRecord.reportedListNode} and unreported={fileCacheRecord.unreportedListNode}");
                            return false;
                        }
                    }
                    else
                    {
                        if (null == fileCacheRecord.reportedListNode || null != fileCacheRecord.unreportedListNode)
                        { 
                            Log.Logger.Error($"File store::SelfTest {fileCacheRecord.FilePath} has timestamp > 0 but reported={fileCacheRecord.reportedListNode} and unreported={fileCacheRecord.unreportedListNode}");
                            return false;
                        }
                    }
                }

                // check unreported has no timestamp
                foreach (FileStoreRecord fileRecord in unreportedRecords)
                {
                    if (0 != fileRecord.validThroughTimestamp)
                    {
                        Log.Logger.Error($"File store::SelfTest Unreported record {fileRecord.FilePath} has timestamp {fileRecord.validThroughTimestamp}");
                        return false;
                    }
                }

                // check increasing timestamps
                UInt64 minimumTime = 0;
                foreach (FileStoreRecord fileRecord in reportedRecords)
                {
                    if(fileRecord.validThroughTimestamp < minimumTime)
                    {
                        Log.Logger.Error($"File store::SelfTest Reported list is out of order - {fileRecord.validThroughTimestamp} < {minimumTime}");
                        return false;
                    }
                    minimumTime = fileRecord.validThroughTimestamp;
                }
            }
            finally
            {
                fileLock.ExitReadLock();
            }

            // Count of referenced records behind the map should equal the total
            if ((TotalFileRecordCount != fileCollection.Count) && !UnreportedFileRecordsExist())
            {
                Log.Logger.Error($"File store::SelfTest Inconsistent record count. Total={TotalFileRecordCount}, Reported={ReportedFileRecordCount}, Unreported={UnreportedFileRecordCount}, Cached={fileCollection.Count}");
                return false;
            }
            return true;
        }

        // File action record is a single pending action request for the file.
        // This object is used once to fetch action records, and then once to SetServerActions for any response data.
        // Note that the details may be out of date by then due to additional events like a file upload result, or removal of the record from the list.
        // any stale results are discarded.
        public class PendingFileActionRecord
        {
            public enum RecordState
            {
                Allocated,      // The record was referenced in an action request/fetch for server action to be sent to the endpoint (or to update expiry if already reported)
                Acknowledged    // The record was included in a fetch and and the endpoint updated the Action details after checking against the server (and doing any requested work like uploading)
            };

            public RecordState FileRecordState { get; set; } = RecordState.Allocated;           // State of this record
            public FileStoreRecord FileRecord { get; set; } = null;                             // FileRecord to update with state in this request
        }

    }
}
