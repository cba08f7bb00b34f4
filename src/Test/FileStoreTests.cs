using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Xunit;
using Moq;

namespace Test
{
    public class FileStoreTests
    {
        [Fact]
        public void FileStoreRecordTest()
        {
            var record = new QuameDor.FileStore.FileStoreRecord(new QuameDor.ApiModels.FileRecord());
            // A new record starts with zero timestamps, no pending or failed upload, no list links
            // and no obsoletion reason.
            Assert.True(record.validThroughTimestamp == 0);
            Assert.False(record.uploadPending);
            Assert.True(record.uploadFailed == 0);
            Assert.Null(record.reportedListNode);
            Assert.Null(record.unreportedListNode);
            Assert.True(record.ObsoletionReason == QuameDor.ApiModels.FileRecord.FileObsoletedReason.None);
        }

        private List<QuameDor.ApiModels.FileRecord> GetTestRecords()
        {
            // create some test data
            var record1 = new QuameDor.ApiModels.FileRecord
            {
                FilePath = "path1",
                ExpectedAttributes = new QuameDor.ApiModels.ExpectedAttributes
                {
                    Identifiers = new List<Dictionary<string, string>>
                    {
                        new Dictionary<string, string>
                        {
                            { "sha256", "6b86b273ff34fce19d6b804eff5a3f5747ada4eaa22f1d49c01e52ddb7875b4b" }
                        }
                    }
                }
            };
            var record2 = new QuameDor.ApiModels.FileRecord
            {
                FilePath = "path2",
                ExpectedAttributes = new QuameDor.ApiModels.ExpectedAttributes
                {
                    Identifiers = new List<Dictionary<string, string>>
                    {
                        new Dictionary<string, string>
                        {
                            { "sha256", "d4735e3a265e16eee03f59718b9b5d03019c07d8b6c51f90da3a666eec13ab35" }
                        }
                    }
                }
            };
            var record3 = new QuameDor.ApiModels.FileRecord
            {
                FilePath = "path3",
                ExpectedAttributes = new QuameDor.ApiModels.ExpectedAttributes
                {
                    Identifiers = new List<Dictionary<string, string>>
                    {
                        new Dictionary<string, string>
                        {
                            { "sha256", "4e07408562bedb8b60ce05c1decfe3ad16b72230967de01f640b7e4729b49fce" }
                        }
                    }
                }
            };
            return new List<QuameDor.ApiModels.FileRecord>() { record1, record2, record3 };
        }

        private void AssertRecordCounts(QuameDor.FileStore store, int expectedTotal, int expectedUnreported)
        {
            // Both branches are checked so that UnreportedFileRecordsExist has to agree with
            // UnreportedFileRecordCount, including the empty case.
            if (expectedUnreported > 0)
                Assert.True(store.UnreportedFileRecordsExist());
            else
                Assert.False(store.UnreportedFileRecordsExist());
            Assert.Equal(expectedUnreported, store.UnreportedFileRecordCount);
            Assert.Equal(expectedTotal, store.TotalFileCount);
            // Every record must sit in exactly one of the reported or unreported sets, so the two
            // counts always add up to the total. A record lost from both lists, or linked into
            // both, breaks this.
            Assert.Equal(store.TotalFileCount, store.ReportedFileRecordCount + store.UnreportedFileRecordCount);
            // SelfTest is run after every state change so that corrupt internal linkage shows up
            // at the step that caused it, not at a later count check.
            Assert.True(store.SelfTest());
        }

        [Fact]
        public void FileStoreTestStringReferences()
        {
            List<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            var fileRecord = new QuameDor.FileStore.FileStoreRecord(testRecords.First());

            var orderedList = new System.Collections.Specialized.OrderedDictionary();
            var objectStore = new Dictionary<string, QuameDor.FileStore.FileStoreRecord>();

            // Add a record into a pair of collections to test the storage of the string paths.
            string initialFilePath = new string(@"c:\myfolder\mysubfolder\");
            // The concatenation builds a new string object at run time instead of using an
            // interned literal. Without it, the ReferenceEquals checks below could pass only
            // because of interning.
            initialFilePath += "myfile.foo";
            orderedList[initialFilePath] = fileRecord;
            Assert.Equal(1, orderedList.Count);
            objectStore[initialFilePath] = fileRecord;
            Assert.Equal(1, objectStore.Count);

            // Read back the path strings and test their properties. Their values should be the same (string compare),
            // and both collections should store a reference to the original path string object.

            // OrderedDictionary
            string orderedListKey = (orderedList.Cast<DictionaryEntry>().First().Key as string);
            Assert.Equal(orderedListKey, initialFilePath);
            Assert.True(ReferenceEquals(initialFilePath, orderedListKey)); // Dictionary stores the same object.
            // A copy made with new string has equal contents but is a distinct object. This shows
            // that the ReferenceEquals check above really tests identity.
            Assert.False(ReferenceEquals(new string(initialFilePath), orderedListKey)); // Of course.

            // Dictionary
            string objectStoreKey = objectStore.Keys.First();
            Assert.Equal(objectStoreKey, initialFilePath); // Values are the same.
            Assert.True(ReferenceEquals(initialFilePath, objectStoreKey)); // Dictionary stores the same object.
            Assert.False(ReferenceEquals(new string(initialFilePath), objectStoreKey)); // A copy is a different object.

            // Both collections hold the same key instance, so keeping a path in two indexes costs
            // one string, not two.
            Assert.True(ReferenceEquals(orderedListKey, objectStoreKey));

            // Test the value records.
            QuameDor.FileStore.FileStoreRecord orderedListValue = orderedList.Cast<DictionaryEntry>().First().Value as QuameDor.FileStore.FileStoreRecord;
            Assert.Equal(orderedListValue, fileRecord);
            Assert.True(ReferenceEquals(orderedListValue, fileRecord));

            QuameDor.FileStore.FileStoreRecord objectStoreValue = objectStore.ElementAt(0).Value;
            Assert.Equal(objectStoreValue, fileRecord);
            Assert.True(ReferenceEquals(objectStoreValue, fileRecord));
        }

        [Fact]
        public void FileStoreUnreportedRecordsTest()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            // The record count is read once here and lowered as records are removed, so later
            // assertions follow the store's expected size.
            int expectedCount = testRecords.Count;
            var store = new QuameDor.FileStore();

            // Pre-test condition asserts.
            Assert.False(store.UnreportedFileRecordsExist());
            Assert.Equal(0, store.UnreportedFileRecordCount);
            Assert.Equal(0, store.TotalFileCount);

            // Add the records.
            Assert.Equal((ulong)expectedCount, store.AddFileRecords(testRecords));
            AssertRecordCounts(store, expectedCount, expectedCount);

            // Try to add the same records again. Should do nothing.
            store.AddFileRecords(testRecords);
            AssertRecordCounts(store, expectedCount, expectedCount);

            // Remove any expired records before any were reported.
            // Since none were sent to the service, nothing should be removed.
            Assert.Equal((ulong)0, store.RemoveExpiredFileRecords(100));
            // Unreported records are never expired, so removal at 100 removes nothing before any
            // report.
            AssertRecordCounts(store, expectedCount, expectedCount);

            // Mark the first record reported at time 10. It moves from unreported to reported.
            Assert.Equal((ulong)1, store.UpdateReportedTimestamp(new List<QuameDor.ApiModels.FileRecord>() { testRecords.First() }, 10));

            // Same as before but now with the timestamp already at the target time.
            // Nothing is changed.
            Assert.Equal((ulong)0, store.UpdateReportedTimestamp(new List<QuameDor.ApiModels.FileRecord>() { testRecords.First() }, 10));

            // Confirm that one record fewer is unreported.
            AssertRecordCounts(store, expectedCount, expectedCount - 1);

            // Mark the first record reported again at time 11.
            Assert.Equal((ulong)1, store.UpdateReportedTimestamp(new List<QuameDor.ApiModels.FileRecord>() { testRecords.First() }, 11));

            // Confirm the counts.
            AssertRecordCounts(store, expectedCount, expectedCount - 1);

            // The reported record is still valid at time 11, so nothing is removed.
            Assert.Equal((ulong)0, store.RemoveExpiredFileRecords(11));
            // A record reported at 11 is still valid when removal runs at 11. Only a later time,
            // 100 below, removes it.
            AssertRecordCounts(store, expectedCount, expectedCount - 1);

            // At a later time the reported record has expired and is removed.
            Assert.Equal((ulong)1, store.RemoveExpiredFileRecords(100));
            // One record was removed, so from here on the expected total and the unreported count
            // both drop by one.
            --expectedCount;

            // Confirm the counts after one of the records was removed.
            AssertRecordCounts(store, expectedCount, expectedCount);

            // Mark all the remaining records as reported.
            Assert.Equal((ulong)expectedCount, store.UpdateReportedTimestamp(testRecords, 10));

            // Confirm no files are left to report.
            AssertRecordCounts(store, expectedCount, 0);

            // Report them again at time 0, which makes them unreported again.
            Assert.Equal((ulong)expectedCount, store.UpdateReportedTimestamp(testRecords, 0));

            // Confirm the files are ready to report again.
            AssertRecordCounts(store, expectedCount, expectedCount);

            // Report them again at time 10.
            Assert.Equal((ulong)expectedCount, store.UpdateReportedTimestamp(testRecords, 10));

            // Remove all records.
            Assert.Equal((ulong)expectedCount, store.RemoveExpiredFileRecords(100));

            // Confirm empty.
            AssertRecordCounts(store, 0, 0);
        }

        [Fact]
        public void FileStoreTestFailedUpload()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            var store = new QuameDor.FileStore();
            Assert.Equal((ulong)testRecords.Count(), store.AddFileRecords(testRecords));
            // Three is the number of records from GetTestRecords. Every one of them moves from
            // unreported to reported.
            Assert.Equal((ulong)3, store.UpdateReportedTimestamp(testRecords, 10));
            AssertRecordCounts(store, testRecords.Count(), 0);
            // A failed upload moves an already reported record back into the unreported set, so it
            // will be fetched again. Here the unreported count goes from 0 to 1.
            store.SetFileUploadFailed(testRecords.First().FilePath);
            AssertRecordCounts(store, testRecords.Count(), 1);
        }

        [Fact]
        public void FileStoreTestAddDuplicateAlreadyReported()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            var store = new QuameDor.FileStore();
            Assert.Equal((ulong)testRecords.Count, store.AddFileRecords(testRecords));
            AssertRecordCounts(store, testRecords.Count(), testRecords.Count());

            Assert.Equal((ulong)1, store.UpdateReportedTimestamp(new List<QuameDor.ApiModels.FileRecord> { testRecords.First() }, 10));

            var repeatRecord = new QuameDor.ApiModels.FileRecord()
            {
                FilePath = testRecords.First().FilePath
            };
            // A record whose path matches a reported record and which has no ExpectedAttributes
            // counts as no change. It adds 0, and the existing record stays reported, so
            // unreported stays at count - 1.
            Assert.Equal((ulong)0, store.AddFileRecords(new List<QuameDor.ApiModels.FileRecord> { repeatRecord }));
            AssertRecordCounts(store, testRecords.Count(), testRecords.Count() - 1);
        }

        [Fact]
        public void FileStoreTestFileHashChangedUnreported()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            var store = new QuameDor.FileStore();
            Assert.Equal((ulong)testRecords.Count, store.AddFileRecords(testRecords));
            AssertRecordCounts(store, testRecords.Count(), testRecords.Count());

            // Adding a record for an existing path with a new hash should replace
            // the existing record, which stays unreported.
            var repeatRecord = new QuameDor.ApiModels.FileRecord()
            {
                FilePath = testRecords.First().FilePath
            };
            repeatRecord.ExpectedAttributes = new QuameDor.ApiModels.ExpectedAttributes
            {
                // Change the expected hash to something new.
                Identifiers = new List<Dictionary<string, string>>
                {
                    new Dictionary<string, string>
                    {
                        { "sha256", "4b227777d4dd1fc61c6f884f48641d02b4d121d3fd328cb08b5531fcacdabf8a" }
                    }
                }
            };

            // A changed hash for an existing path counts as one added record but replaces the old
            // entry. The total stays at 3 and the record is still unreported.
            Assert.Equal((ulong)1, store.AddFileRecords(new List<QuameDor.ApiModels.FileRecord> { repeatRecord }));
            AssertRecordCounts(store, testRecords.Count(), testRecords.Count());
        }

        [Fact]
        public void FileStoreTestFileHashChangedReported()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            var store = new QuameDor.FileStore();
            Assert.Equal((ulong)testRecords.Count, store.AddFileRecords(testRecords));
            AssertRecordCounts(store, testRecords.Count(), testRecords.Count());

            // Same as above, but with all records reported first. The changed
            // record should become unreported again.

            Assert.Equal((ulong)testRecords.Count, store.UpdateReportedTimestamp(testRecords, 10));

            var repeatRecord = new QuameDor.ApiModels.FileRecord()
            {
                FilePath = testRecords.First().FilePath
            };
            repeatRecord.ExpectedAttributes = new QuameDor.ApiModels.ExpectedAttributes
            {
                // Change the expected hash to something new.
                Identifiers = new List<Dictionary<string, string>>
                {
                    new Dictionary<string, string>
                    {
                        { "sha256", "4b227777d4dd1fc61c6f884f48641d02b4d121d3fd328cb08b5531fcacdabf8a" }
                    }
                }
            };
            // When a reported record receives a new hash it goes back to unreported. Here that
            // leaves 1 unreported out of 3.
            Assert.Equal((ulong)1, store.AddFileRecords(new List<QuameDor.ApiModels.FileRecord> { repeatRecord }));
            AssertRecordCounts(store, testRecords.Count(), 1);
        }

        [Fact]
        public void FileStoreFetchUnreportedRecordsTest()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            var store = new QuameDor.FileStore();

            // Fetching from an empty store returns an empty list.
            Assert.Empty(store.FetchUnreportedFileRecords(1000));

            Assert.Equal((ulong)testRecords.Count, store.AddFileRecords(testRecords));

            // Run a number of different limit cases which should only return that many.
            for (int limit = 0; limit <= testRecords.Count + 1; ++limit)
            {
                List<QuameDor.ApiModels.FileRecord> fetchedRecords = store.FetchUnreportedFileRecords(limit);
                // The fetch returns at most limit records. With 3 stored records, limits 0..4 give
                // 0, 1, 2, 3, 3. Limit 0 gives an empty list, and a limit above the count is
                // clamped, not treated as an error.
                Assert.Equal(Math.Min(limit, testRecords.Count), fetchedRecords.Count);
            }

            // Try a scenario with different reported/unreported sets and limit values.
            store = new QuameDor.FileStore();
            Assert.Equal((ulong)testRecords.Count, store.AddFileRecords(testRecords));

            // Mark one of the records reported.
            Assert.Equal((ulong)1, store.UpdateReportedTimestamp(new List<QuameDor.ApiModels.FileRecord> { testRecords.First() }, 10));

            for (int limit = 0; limit <= testRecords.Count + 1; ++limit)
            {
                List<QuameDor.ApiModels.FileRecord> fetchedRecords = store.FetchUnreportedFileRecords(limit);
                // With one record reported only 2 can be fetched, so limits 0..4 give 0, 1, 2, 2,
                // 2.
                Assert.Equal(Math.Min(limit, testRecords.Count - 1), fetchedRecords.Count);
            }
        }

        [Fact]
        public void FileStoreTestExpiredRecords()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            var store = new QuameDor.FileStore();
            Assert.Equal((ulong)testRecords.Count, store.AddFileRecords(testRecords));
            Assert.Equal((ulong)testRecords.Count, store.UpdateReportedTimestamp(testRecords, 10));

            // Mark the first record unreported by reporting it at time 0.
            // Removing expired records should then remove all but that one.
            Assert.Equal((ulong)1, store.UpdateReportedTimestamp(new List<QuameDor.ApiModels.FileRecord> { testRecords.First() }, 0));

            Assert.Equal(1, store.UnreportedFileRecordCount);
            // The cast binds before the subtraction, giving (ulong)3 - 1 = 2. An unreported record
            // is never removed as expired, even when its timestamp (0) is far below the removal
            // time (100).
            Assert.Equal((ulong)testRecords.Count - 1, store.RemoveExpiredFileRecords(100));

            // Same again with the last record left unreported.
            store = new QuameDor.FileStore();
            Assert.Equal((ulong)testRecords.Count, store.AddFileRecords(testRecords));
            Assert.Equal((ulong)testRecords.Count, store.UpdateReportedTimestamp(testRecords, 10));

            // Mark the last record unreported by reporting it at time 0.
            // Removing expired records should then remove all but that one.
            Assert.Equal((ulong)1, store.UpdateReportedTimestamp(new List<QuameDor.ApiModels.FileRecord> { testRecords.Last() }, 0));

            Assert.Equal(1, store.UnreportedFileRecordCount);
            // This repeats the check with the unreported record last instead of first, so removal
            // is exercised at both ends of the insertion order.
            Assert.Equal((ulong)testRecords.Count - 1, store.RemoveExpiredFileRecords(100));
        }

        [Fact]
        public void FileStoreTestObsoleteRecords()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            // GetTestRecords builds new objects on every call, so this change affects only this
            // test.
            testRecords.First().ObsoletionReason = QuameDor.ApiModels.FileRecord.FileObsoletedReason.Renamed;
            var store = new QuameDor.FileStore();
            store.AddFileRecords(testRecords);

            // Tell the store that the service requested uploads for the first and last records.
            var action = new QuameDor.ApiModels.FileAction()
            {
                FilePath = testRecords.First().FilePath,
                ExpectedAttributes = testRecords.First().ExpectedAttributes,
                Action = QuameDor.ApiModels.Action.UPLOAD.ToString(),
                Fields = new Dictionary<string, string>()
            };
            var action2 = new QuameDor.ApiModels.FileAction()
            {
                FilePath = testRecords.Last().FilePath,
                ExpectedAttributes = testRecords.Last().ExpectedAttributes,
                Action = QuameDor.ApiModels.Action.UPLOAD.ToString(),
                Fields = new Dictionary<string, string>()
            };
            store.UpdateServerAction(action);
            store.UpdateServerAction(action2);

            // The obsoleted first record is not pending.
            Assert.True(!store.IsFileUploadPending(testRecords.First().FilePath));

            // But the last record is marked pending.
            Assert.True(store.IsFileUploadPending(testRecords.Last().FilePath));
        }

        [Fact]
        public void FileStoreLookupValueTest()
        {
            IReadOnlyCollection<QuameDor.ApiModels.FileRecord> testRecords = GetTestRecords();
            var store = new QuameDor.FileStore();
            Assert.Equal((ulong)testRecords.Count, store.AddFileRecords(testRecords));
            QuameDor.ApiModels.FileRecord record;
            Assert.True(store.LookupFileRecord(testRecords.Last().FilePath, out record));
            Assert.Equal(record.FilePath, testRecords.Last().FilePath);
            Assert.Equal(record.ExpectedAttributes, testRecords.Last().ExpectedAttributes);

            // Looking up an unknown path returns false instead of throwing.
            Assert.False(store.LookupFileRecord(@"c:\i\do\not.exist", out record));
        }

        [Fact]
        public void FileStoreStressTest()
        {
            // Create and report a whole bunch of records.
            ulong numberToCreate = 500000;
            List<QuameDor.ApiModels.FileRecord> testRecords = new List<QuameDor.ApiModels.FileRecord>();
            for (uint i = 0; i < numberToCreate; ++i)
            {
                var record = new QuameDor.ApiModels.FileRecord()
                {
                    FilePath = $"path{i}"
                };
                byte[] randomBytes = new byte[32];
                RandomNumberGenerator.Fill(randomBytes);
                // 32 random bytes give 64 lowercase hex characters, the same shape as the sha256
                // values in GetTestRecords.
                string hash = BitConverter.ToString(randomBytes).Replace("-", "").ToLower();
                
                record.ExpectedAttributes = new QuameDor.ApiModels.ExpectedAttributes
                {
                    Identifiers = new List<Dictionary<string, string>>
                    {
                        new Dictionary<string, string>
                        {
                            { "sha256", hash }
                        }
                    }
                };
                testRecords.Add(record);
            }

            QuameDor.FileStore store = new QuameDor.FileStore();
            Assert.Equal((ulong)numberToCreate, store.AddFileRecords(testRecords));
            AssertRecordCounts(store, (int)numberToCreate, (int)numberToCreate);
            // Every record moves to reported, so none are left to fetch.
            Assert.Equal((ulong)numberToCreate, store.UpdateReportedTimestamp(testRecords, 10));
            AssertRecordCounts(store, (int)numberToCreate, 0);
            // All records were reported at 10, so removal at 20 removes every one of them and
            // leaves the store empty.
            Assert.Equal((ulong)numberToCreate, store.RemoveExpiredFileRecords(20));
            AssertRecordCounts(store, 0, 0);
        }
    }

}
