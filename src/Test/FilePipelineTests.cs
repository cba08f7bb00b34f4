/*
 * Drives the file pipeline against an in-process fake cloud, one stage or one pair of stages at a
 * time. The stages under test are the folder scan with its selection rules, the volume backscan
 * with resume, and hashing into sightings. Uploads, upload retries with their alert, and the
 * FileStore's record keeping are tested as well. Workers write to channels that the tests read, or
 * report to the fake Cloud, whose recorded requests the tests poll with UntilAsync. Each test gets
 * its own temporary root and a 30 second token, and Dispose cancels that token to stop the workers
 * started with it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using QuameDor;
using QuameDor.ApiModels;
using Xunit;

namespace Test
{
    public class FilePipelineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test writes into its own folder, deleted
        /// recursively in Dispose.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("pipeline").FullName;
        /// <summary>
        /// Bounds every UntilAsync loop and every worker started with it; Dispose cancels it so
        /// those workers stop.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        public void Dispose()
        {
            _cts.Cancel();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Answers sightings as the cloud does: UPLOAD with fields for a hash it holds no content
        /// for, else NO_ACTION_ALREADY_EXISTS. Uploads are recorded and answered 500 when FailUploads.
        /// </summary>
        private class Cloud : HttpMessageHandler, IHttpClientFactory
        {
            /// <summary>
            /// Lowercase hex SHA-256 values the cloud already holds; a sighting with one of these
            /// is not asked for an upload.
            /// </summary>
            public readonly HashSet<string> Content = new();
            /// <summary>
            /// The file_path of every file in every sighting request, in arrival order, repeats
            /// kept.
            /// </summary>
            public readonly List<string> Sighted = new();
            /// <summary>
            /// Raw bodies of upload requests, kept whether they were answered 204 or 500.
            /// </summary>
            public readonly List<string> Uploads = new();
            public bool FailUploads;

            /// <summary>
            /// disposeHandler is false, so a disposed client leaves this shared handler and its
            /// recorded lists usable.
            /// </summary>
            public HttpClient CreateClient(string name) => new HttpClient(this, false) { BaseAddress = new Uri("http://cloud.test") };

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The body is read before the lock because C# does not allow await inside a lock
                // statement.
                string body = await request.Content.ReadAsStringAsync(cancellationToken);
                lock (this)
                {
                    // Any path other than /upload is handled as a sighting request.
                    if (request.RequestUri.AbsolutePath == "/upload")
                    {
                        Uploads.Add(body);
                        return new HttpResponseMessage(FailUploads ? HttpStatusCode.InternalServerError : HttpStatusCode.NoContent);
                    }
                    var answers = new JsonArray();
                    foreach (JsonNode file in JsonNode.Parse(body)["files"].AsArray())
                    {
                        // Only the first identifier's sha256 is used, e.g. identifiers
                        // [{"sha256":"cc"}] gives "cc".
                        string sha = (string)file["expected_attributes"]["identifiers"][0]["sha256"];
                        Sighted.Add((string)file["file_path"]);
                        var answer = new JsonObject { ["file_path"] = file["file_path"].DeepClone(), ["expected_attributes"] = file["expected_attributes"].DeepClone() };
                        answer["action"] = Content.Contains(sha) ? "NO_ACTION_ALREADY_EXISTS" : "UPLOAD";
                        // An unknown hash gets fields key "files/<sha>" and upload_token
                        // "token-<sha>", which the upload test then looks for in the upload body.
                        if (!Content.Contains(sha))
                        {
                            answer["upload_url"] = "http://cloud.test/upload";
                            answer["fields"] = new JsonObject { ["key"] = "files/" + sha, ["upload_token"] = "token-" + sha };
                        }
                        answers.Add(answer);
                    }
                    // One hour from now, in Unix seconds.
                    long until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new JsonObject { ["files"] = answers, ["remember_until"] = until }) };
                }
            }
        }

        /// <summary>
        /// Creates missing parent folders so nested paths such as "a/b/program" work, and returns
        /// the full path so it can be compared with forwarded names.
        /// </summary>
        private string WriteFile(string relativePath, byte[] content)
        {
            string path = Path.Combine(_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Polls every 20 ms with no limit of its own; cancelling the test token makes Task.Delay
        /// throw and ends the wait.
        /// </summary>
        private async Task UntilAsync(Func<bool> condition)
        {
            while (!condition())
            {
                await Task.Delay(20, _cts.Token);
            }
        }

        private Channel<HashElement> StartApiWorker(Cloud cloud)
        {
            var channel = Channel.CreateUnbounded<HashElement>();
            // The task is discarded; the worker runs until Dispose cancels the test token. The
            // Cloud is passed as the client factory, so every request goes to it.
            _ = ApiWorker.CreateWorker(channel.Reader, "asset1", _cts.Token, RegistryConfiguration.Instance, cloud);
            return channel;
        }

        [Fact]
        public async Task ScanForwardsTheFilesThePolicySelects()
        {
            // Only .exe is selected by extension, yet program, which has no extension but starts
            // with "MZ", is expected too; notes.txt, the empty .exe, the *.tmp.exe file and the
            // file under skip are not.
            FileSelection.GetInstance().SetExtension(new[] { ".exe" });
            // An entry that cannot be made a full path (a NUL character) is dropped; the others apply.
            FileSelection.GetInstance().SetBackscanExclusions(new[] { Path.Combine(_root, "skip", "**"), "bad\0entry", "**/*.tmp.exe" });
            byte[] text = System.Text.Encoding.ASCII.GetBytes(new string('t', 100));
            string tool = WriteFile("a/tool.exe", text);
            string program = WriteFile("a/b/program", "MZ"u8.ToArray().Concat(text).ToArray());
            WriteFile("a/notes.txt", text);
            WriteFile("a/empty.exe", Array.Empty<byte>());
            WriteFile("a/b/setup.tmp.exe", text);
            WriteFile("skip/bad.exe", text);

            var channel = Channel.CreateUnbounded<FileElement>();
            var tracker = new FolderTracker();
            var noSkip = new HashSet<string>();
            await ScanWorker.ScanFolderAsync(_root, channel.Writer, tracker, noSkip, new ScanWorker.ScanCounts(), _cts.Token);
            // A folder the tracker holds as visited is not walked again.
            await ScanWorker.ScanFolderAsync(_root, channel.Writer, tracker, noSkip, new ScanWorker.ScanCounts(), _cts.Token);
            // Completing the writer lets ReadAllAsync end after the queued elements; the second
            // scan added none, so each file appears once.
            channel.Writer.Complete();

            // a/b/program sorts before a/tool.exe because 'b' comes before 't'.
            var forwarded = await channel.Reader.ReadAllAsync().Select(e => e.Filename).OrderBy(f => f).ToListAsync();
            Assert.Equal(new[] { program, tool }, forwarded);
            // The checkpoint the tracker gives holds the walked folder as a full path.
            Assert.Equal(new[] { _root }, tracker.GetVisitedPaths());
        }

        /// <summary>
        /// The queue is a shared singleton that may hold audits from other tests, so callers
        /// compare only Seqno values above those seen before.
        /// </summary>
        private static List<ForwarderEventAnnotated> BackscanAudits()
        {
            var hosts = new List<ForwarderEventsQueue.HostEvents>();
            ForwarderEventsQueue.GetInstance().Serialize(hosts);
            return hosts.SelectMany(h => h.EventLog).Where(e => e.Type is EventType.AUDIT_BACKSCAN_STARTED or EventType.AUDIT_BACKSCAN_COMPLETED)
                .OrderBy(e => e.Seqno).ToList();
        }

        // Runs ScanWorker as the service starts it until the condition holds, then stops it.
        private async Task ScanUntilAsync(Channel<FileElement> files, Func<bool> until, bool scanAction = false)
        {
            // A separate source stops this worker without cancelling the rest of the test.
            using var stop = new CancellationTokenSource();
            if (scanAction)
            {
                ScanWorker.SignalScanStart();
            }
            Task worker = ScanWorker.CreateWorker(files.Writer, stop.Token, RegistryConfiguration.Instance);
            await UntilAsync(until);
            stop.Cancel();
            // The worker must have finished writing before the channel is completed; TryComplete
            // does not throw if the writer is already complete.
            await worker;
            files.Writer.TryComplete();
        }

        [Fact]
        public async Task BackscanWalksEveryVolumeAndAResumedScanWalksThoseTheEarlierScanFinished()
        {
            // The "MZ" start lets these files be selected without an .exe extension.
            byte[] program = "MZ"u8.ToArray().Concat(new byte[100]).ToArray();
            // b lies under inner, which is also mounted as the second volume, yet each run is
            // expected to forward each file once.
            string[] programs = { WriteFile("a", program), WriteFile("inner/b", program) };
            // Two volumes, the second mounted inside the first.
            ScanWorker.GetVolumeMappings = () => new()
            {
                [@"\\?\Volume{00000000-0000-0000-0000-0000000000a1}\"] = new() { _root + "/" },
                [@"\\?\Volume{00000000-0000-0000-0000-0000000000a2}\"] = new() { _root + "/inner/" },
            };
            var scan = RegistryConfiguration.Instance.ScanConfig;
            // A scan action starts the first scan. It is signalled before the worker starts, so a
            // signal that another test left is the same one.
            scan.SetBackscanStatus(BackscanStatus.COMPLETE);
            // The run starts from a finished scan with no volumes counted, so a count of 2 can
            // only come from this run.
            scan.SetVolumesCompleteCount(0);
            FileSelection.PolicyConsumedEvent.Set();
            ForwarderEventsQueue.GetInstance().AddHostInfo(new HostInfo { HostName = "test" });
            // The highest backscan audit Seqno so far, or 0 if there is none.
            ulong seen = BackscanAudits().LastOrDefault()?.Seqno ?? 0;
            try
            {
                var files = Channel.CreateUnbounded<FileElement>();
                await ScanUntilAsync(files, () => scan.GetVolumesCompleteCount() == 2 && scan.GetBackscanStatus() == BackscanStatus.COMPLETE, scanAction: true);
                Assert.Equal(programs, await files.Reader.ReadAllAsync().Select(e => e.Filename).OrderBy(f => f).ToListAsync());

                // A scan action starts a new scan, stopped before it walks anything (its queue is full);
                // the next start resumes it.
                var full = Channel.CreateBounded<FileElement>(1);
                // The one-slot channel is already full, so the worker's first write cannot finish
                // before it is stopped once the status reads IN_PROGRESS.
                full.Writer.TryWrite(new FileElement());
                await ScanUntilAsync(full, () => scan.GetBackscanStatus() == BackscanStatus.IN_PROGRESS, scanAction: true);
                files = Channel.CreateUnbounded<FileElement>();
                // No scan action this time, so the worker carries on with the stored IN_PROGRESS
                // scan until it is COMPLETE.
                await ScanUntilAsync(files, () => scan.GetBackscanStatus() == BackscanStatus.COMPLETE);
                Assert.Equal(programs, await files.Reader.ReadAllAsync().Select(e => e.Filename).OrderBy(f => f).ToListAsync());

                // The interrupted scan and its resumption together are expected to give one
                // STARTED and one COMPLETED, so four audits in all.
                const string completed = "BACKSCAN_COMPLETED, FilesFound=2, InterestingFilesFound=2";
                Assert.Equal(new[] { "BACKSCAN_STARTED", completed, "BACKSCAN_STARTED", completed },
                    BackscanAudits().Where(e => e.Seqno > seen).Select(e => e.DetailsAuditLog.Message));
            }
            finally
            {
                // GetVolumeMappings is static, so the real lookup is restored for other tests even
                // when an assertion fails.
                ScanWorker.GetVolumeMappings = MivoRia.Win32Interop.GetVolumeMappings;
            }
        }

        [Fact]
        public async Task HashedFileIsSightedOnce()
        {
            string one = WriteFile("one.bin", "one"u8.ToArray()), two = WriteFile("two.bin", "two"u8.ToArray());
            var cloud = new Cloud();
            // The Cloud compares strings exactly, so both files are answered
            // NO_ACTION_ALREADY_EXISTS only if the worker reports the same lowercase hex;
            // otherwise Uploads would not be empty.
            cloud.Content.UnionWith(new[] { one, two }.Select(f => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f)))));
            var files = Channel.CreateUnbounded<FileElement>();
            _ = HashWorker.CreateWorker(files.Reader, null, StartApiWorker(cloud).Writer, _cts.Token);

            await files.Writer.WriteAsync(new FileElement { Filename = one });
            // Waiting for the first sighting ensures that one has been hashed and sighted before
            // it is sent again.
            await UntilAsync(() => cloud.Sighted.Count == 1);
            await files.Writer.WriteAsync(new FileElement { Filename = one });
            await files.Writer.WriteAsync(new FileElement { Filename = two });
            await UntilAsync(() => cloud.Sighted.Contains(two));

            // The exact list shows that the repeated one produced no second sighting before two
            // was sighted.
            Assert.Equal(new[] { one, two }, cloud.Sighted);
            Assert.Empty(cloud.Uploads);
        }

        [Fact]
        public async Task FileAnsweredUploadIsUploadedWithItsFields()
        {
            var cloud = new Cloud();
            string path = WriteFile("upload.bin", "payload-bytes"u8.ToArray());
            var channel = StartApiWorker(cloud);

            // Giving Sha256 directly bypasses hashing; the Cloud holds nothing, so it answers
            // UPLOAD with key files/cc and token token-cc.
            await channel.Writer.WriteAsync(new HashElement { Filename = path, Sha256 = "cc" });
            await UntilAsync(() => cloud.Uploads.Count == 1);

            string body = cloud.Uploads[0];
            int key = body.IndexOf("files/cc"), token = body.IndexOf("token-cc"), file = body.IndexOf("payload-bytes");
            // The key must not start the body, the token must follow the key, and the file bytes
            // must follow the token.
            Assert.True(key > 0 && token > key && file > token, body);
        }

        [Fact]
        public async Task FailingUploadIsRetriedThenAlerts()
        {
            var cloud = new Cloud { FailUploads = true };
            string path = WriteFile("fails.bin", "content"u8.ToArray());
            // RetryDelay is static; 10 ms keeps the retries within the test's time limit.
            ApiWorker.RetryDelay = TimeSpan.FromMilliseconds(10);
            // Events are kept per host; the service adds its host at start.
            ForwarderEventsQueue.GetInstance().AddHostInfo(new HostInfo { HostName = "test" });
            var channel = StartApiWorker(cloud);

            await channel.Writer.WriteAsync(new HashElement { Filename = path, Sha256 = "dd" });
            await UntilAsync(() => HasUploadFailedAlert(path));

            // The alert is expected after five failed uploads, each preceded by its own sighting.
            Assert.Equal(5, cloud.Uploads.Count);
            Assert.Equal(5, cloud.Sighted.Count);
        }

        private static bool HasUploadFailedAlert(string path)
        {
            var hosts = new List<ForwarderEventsQueue.HostEvents>();
            ForwarderEventsQueue.GetInstance().Serialize(hosts);
            // Only an upload-failed alert for this exact path counts.
            return hosts.SelectMany(h => h.EventLog).Any(e => e.Type == EventType.ALERT_FILE_UPLOAD_FAILED && e.DetailsFileUploadFailed.FileName == path);
        }

        /// <summary>
        /// A Create sighting of path with a single sha256 identifier.
        /// </summary>
        private static FileSightingEvent Sighting(string path, string sha) => new FileSightingEvent
        {
            SightingContext = FileSightingEvent.Create,
            FileDescriptor = new FileDescriptor(null)
            {
                FilePath = path,
                ExpectedAttributes = new ExpectedAttributes { Identifiers = new() { new() { ["sha256"] = sha } } },
            },
        };

        // Fetches, answers UPLOAD and accepts every unreported record, as one ApiWorker round.
        private static void Report(FileStore store, ulong rememberUntil)
        {
            // At most 10 records are fetched in a round.
            foreach (FileDescriptor file in store.FetchUnreportedFileRecords(10))
            {
                var action = new FileAction { FilePath = file.FilePath, Action = "UPLOAD", Fields = new(), ExpectedAttributes = file.ExpectedAttributes };
                store.ProcessServerAction(action, out _);
            }
            // Marks the fetched records as reported and kept until rememberUntil.
            store.AcceptFetchedUnreportedFileRecords(rememberUntil);
        }

        [Fact]
        public void ChangedContentIsSightedAgainAndExpiredRecordsAreForgotten()
        {
            var store = new FileStore();
            store.ProcessFileEvents(new[] { Sighting("/f", "aa") });
            // /f with hash aa is reported and remembered until 100.
            Report(store, 100);

            // The same path with new content bb counts as one new sighting.
            Assert.Equal(1ul, store.ProcessFileEvents(new[] { Sighting("/f", "bb") }));
            Report(store, 200);

            // A record remembered until 200 survives at 200 and is removed at 201; after that the
            // same bb sighting counts as new again.
            Assert.Equal(0ul, store.RemoveExpiredFileRecords(200));
            Assert.Equal(1ul, store.RemoveExpiredFileRecords(201));
            Assert.Equal(1ul, store.ProcessFileEvents(new[] { Sighting("/f", "bb") }));
        }
    }
}
