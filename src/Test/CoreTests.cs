/*
 * Tests run the core's jobs (registration, heartbeat, action polling, updates, log collection, bus
 * dispatch and throttling) against a fake API that lives in this process and answers from fields
 * the tests set. The static constructor builds one named HttpClient that uses the real
 * HttpClientPolicy with the shared Server as its primary handler. It also points the
 * RegistryConfiguration singleton at that client. StartBus gives each test a running EventBus that
 * lasts until the test cancels its token. The server, configuration, counters and event queue
 * carry state from test to test, so tests take a baseline first and then check for growth beyond
 * it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using MivoRia;
using QuameDor;
using QuameDor.Actions;
using QuameDor.ApiModels;
using QuameDor.EventConsumers;
using QuameDor.EventLog;
using QuameDor.Events;
using QuameDor.EventSources;
using QuameDor.http;
using Xunit;

namespace Test
{
    /// <summary>
    /// The jobs of the core against an in-process server. The core's singletons read the registry
    /// stand-in (a temp folder for the run) and the data folder, so these tests run in sequence.
    /// </summary>
    [Collection("Configuration")]
    public partial class CoreTests
    {
        /// <summary>
        /// Answers the API routes from what the test set and records every request.
        /// </summary>
        class Server : HttpMessageHandler
        {
            /// <summary>
            /// Each request is stored as "METHOD pathAndQuery body". The list is locked because
            /// requests from the bus and the workers can arrive concurrently.
            /// </summary>
            public List<string> Requests = new();
            /// <summary>
            /// Result bodies keyed by action id, taken from index 5 of the path split on '/'. For
            /// example, /a/b/c/d/42/result splits into an empty first piece, then a, b, c, d, and
            /// then 42 at index 5.
            /// </summary>
            public Dictionary<long, string> Results = new();
            public string Actions = "{}";
            /// <summary>
            /// Status of the actions route. That response always carries Retry-After of 1 s, so
            /// with 503 the retry policy does not retry and the fallback stores a 1 s TimeSpan
            /// under "RetryAfter".
            /// </summary>
            public HttpStatusCode ActionsStatus = HttpStatusCode.OK;
            /// <summary>
            /// Download bodies keyed by path and query.
            /// </summary>
            public Dictionary<string, byte[]> Files = new();
            /// <summary>
            /// Called with each path before it is routed; a test uses it to cancel in the middle of
            /// a download.
            /// </summary>
            public Action<string> Requested;

            /// <summary>
            /// Routes are tried in order: registration, policy, actions, any ".../result" post,
            /// then Files. Metadata and upload requests get an empty 200, and every other path gets
            /// 404.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                var path = request.RequestUri.PathAndQuery;
                Requested?.Invoke(path);
                // Requests without content are recorded with an empty body.
                var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(token);
                lock (Requests) Requests.Add($"{request.Method} {path} {body}");
                var response = new HttpResponseMessage(HttpStatusCode.OK);
                // Matched by prefix because the idempotency key varies. Only an Authorization
                // value of exactly "good" gets the asset id; anything else gets 401.
                if (path.StartsWith("/v202112/assets?idempotency_key="))
                {
                    if (request.Headers.Authorization?.ToString() != "good") response.StatusCode = HttpStatusCode.Unauthorized;
                    else response.Content = new StringContent("{\"id\":{\"id\":\"asset1\"}}");
                }
                else if (path == "/v1/assets/asset1/policy")
                    response.Content = new StringContent("{\"environment_id\":\"env1\",\"realtime_scan_enabled\":true,\"installation_mode\":2," +
                        "\"realtime_exclusions\":[\"C:\\\\skip\\\\**\"],\"backscan_exclusions\":[],\"extensions\":[\".exe\",\".dll\"]}");
                else if (path == "/v1/assets/asset1/actions")
                {
                    response.StatusCode = ActionsStatus;
                    response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(1));
                    response.Content = new StringContent(Actions);
                }
                else if (path.EndsWith("/result"))
                    lock (Results) Results[long.Parse(path.Split('/')[5])] = body;
                else if (Files.TryGetValue(path, out var bytes))
                    response.Content = new ByteArrayContent(bytes);
                else if (path != "/v1/assets/asset1/metadata" && path != "/upload")
                    response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }

            /// <summary>
            /// Returns a copy, so callers enumerate it without holding the lock while more requests
            /// arrive.
            /// </summary>
            public string[] Sent() { lock (Requests) return Requests.ToArray(); }
            /// <summary>
            /// Counts recorded requests with the given prefix. Tests compare this with a count
            /// taken earlier, because the list keeps growing over the whole run.
            /// </summary>
            public int Count(string prefix) => Sent().Count(r => r.StartsWith(prefix));
        }

        /// <summary>
        /// One instance for all tests; values left in its fields by one test are seen by the next.
        /// </summary>
        static readonly Server server = new();
        static readonly IHttpClientFactory factory;
        static readonly Configuration config;

        static CoreTests()
        {
            var dir = Environment.GetEnvironmentVariable("QUAMEDOR_REGISTRY_ROOT");
            Environment.SetEnvironmentVariable("WINDIR", dir);
            var services = new ServiceCollection();
            // Requests pass through HttpClientPolicy before they reach the server, so retries and
            // Retry-After handling are exercised as they are in the service.
            services.AddHttpClient(HttpConstants.ASSET_NAMED_CLIENT, c => c.BaseAddress = new Uri("http://server"))
                .ConfigurePrimaryHttpMessageHandler(() => server)
                .AddPolicyHandler(HttpClientPolicy.GetPolicy());
            factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
            // The asset id "asset1" and the base address match the routes that Server answers.
            config = RegistryConfiguration.Instance;
            config.ClientFactory = factory;
            config.SetValue(Configuration._apiServerName, "http://server");
            config.SetValue(Configuration._installFolderName, dir);
            config.SetValue(Configuration._assetIdName, "asset1");
            Directory.CreateDirectory(Path.Combine(MivoRia.SwellCommon.GetAppDataPath(), "logs"));
        }

        /// <summary>
        /// Run is started without being awaited and stops when the token is cancelled, so every
        /// test that calls this cancels its token before it ends.
        /// </summary>
        static EventBus StartBus(CancellationToken token)
        {
            var bus = new EventBus(new EventLogWriter());
            new PolicyEventSource(factory, bus) { Token = token };
            bus.InitializeConsumers(config, token);
            _ = bus.Run(token);
            return bus;
        }

        [Fact]
        public async Task RegistrationStoresAssetIdUnlessTokenRefused()
        {
            // Without an asset id the configuration reads as unregistered. The "refused" token
            // gets 401, so nothing is stored.
            config.DeleteValue(Configuration._assetIdName);
            config.SetValue(Configuration._envIdName, "env1");
            config.SetValue(Configuration._tokenName, "refused");
            Assert.False(await config.RegisterAsset(CancellationToken.None));
            Assert.False(config.IsAssetRegistered());

            config.SetValue(Configuration._tokenName, "good");
            Assert.True(await config.RegisterAsset(CancellationToken.None));
            Assert.Equal("asset1", config.GetAssetId());
            // The environment id set above must appear in the registration body.
            Assert.Contains(server.Sent(), r => r.StartsWith("POST /v202112/assets?idempotency_key=") && r.Contains("\"env1\""));
        }

        [Fact]
        public async Task HeartbeatAppliesAndPersistsPolicy()
        {
            using var cts = new CancellationTokenSource();
            var bus = StartBus(cts.Token);
            // The test waits for IsDriverRunningStateEnforced to become true, so it starts out
            // false here.
            config.IsInstallationModePolicyEvaluationPending = true;
            DriverConnection.GetInstance().IsDriverRunningStateEnforced = false;
            // Baselines, because the server log and the performance counters persist across tests.
            var metadata = server.Count("PUT /v1/assets/asset1/metadata");
            var uploads = PerformanceCounters.GetValue(PerformanceCounters.CounterType.MetadataUploads);
            _ = HeartbeatWorker.CreateWorker(bus, config, cts.Token);
            Assert.True(SpinWait.SpinUntil(() => DriverConnection.GetInstance().IsDriverRunningStateEnforced, 10000));
            cts.Cancel();

            Assert.True(server.Count("PUT /v1/assets/asset1/metadata") > metadata);
            Assert.True(PerformanceCounters.GetValue(PerformanceCounters.CounterType.MetadataUploads) > uploads);
            Assert.True(config.AssetPolicy.RealtimeScanEnabled);
            // The policy lists ".exe" before ".dll"; the copy is expected in the order ".dll",
            // ".exe".
            Assert.Equal(new[] { ".dll", ".exe" }, FileSelection.GetInstance().CopyExtension());
            // In the JSON the pattern is C:\\skip\\**, which parses to one exclusion, C:\skip\**.
            Assert.Single(FileSelection.GetInstance().CopyRealtimeExclusions());
            // The policy's installation_mode 2 is expected to load as ACTIVE.
            Assert.True(config.LoadInstallationMode(out var mode) && mode == AssetPolicy.ForwarderMode.ACTIVE);
            Assert.False(config.IsInstallationModePolicyEvaluationPending);
            // WaitOne(0) checks whether the event is signalled without blocking.
            Assert.True(FileSelection.PolicyConsumedEvent.WaitOne(0));

            // Clearing the policy and reloading it shows that the heartbeat persisted the policy
            // and did not just hold it in memory.
            config.AssetPolicy = new AssetPolicy();
            config.LoadPersistedConfig();
            Assert.Equal("env1", config.AssetPolicy.EnvironmentId);
        }

        /// <summary>
        /// Builds an archive in memory that holds one empty entry with the given name.
        /// </summary>
        static byte[] Zip(string entry)
        {
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                zip.CreateEntry(entry);
            return stream.ToArray();
        }

        [Fact]
        public async Task ActionPollRunsEachAction()
        {
            using var cts = new CancellationTokenSource();
            var bus = StartBus(cts.Token);
            var actions = new ActionsEventSource(factory, bus) { Token = cts.Token };
            server.Actions = "{\"actions\":[{\"id\":1,\"sleep\":{}},{\"id\":2,\"scan\":{}}]}";
            _ = ActionWorker.CreateWorker(bus, config, cts.Token);
            Assert.True(SpinWait.SpinUntil(() => server.Results.Count == 2, 10000));
            // After the sleep action every subsystem flag is clear, which reads as passive, and
            // the scan that follows is answered as not enabled.
            Assert.Equal(0u, config.SubsystemConfiguration.ToFlags());
            Assert.Contains("\"SUCCESS\"", server.Results[1]);
            Assert.Contains("Background scan is not enabled", server.Results[2]);

            var package = Zip("readme.txt");
            // The same bytes are served under two paths. Action 6 declares hash "00", which no
            // SHA-256 matches, so it fails. Action 7's hash matches, but the archive holds only
            // readme.txt.
            server.Files["/bad.zip"] = server.Files["/pkg.zip"] = package;
            var hash = Convert.ToHexString(SHA256.HashData(package));
            string update(int id, string url, string sha) => $"{{\"id\":{id},\"update\":{{\"version\":{{\"major\":2}},\"download_url\":\"http://server{url}\",\"binary_sha256\":\"{sha}\"}}}}";
            server.Actions = "{\"actions\":[{\"id\":3,\"wake\":{}},{\"id\":4,\"scan\":{}}," +
                "{\"id\":5,\"log\":{\"upload_url\":\"http://server/upload\",\"fields\":{\"key\":\"k5\"}}}," +
                update(6, "/bad.zip", "00") + "," + update(7, "/pkg.zip", hash) + "]}";
            // This second batch is fetched and run directly and awaited, so its results are
            // present as soon as the call returns.
            await actions.Receive(new ActionRequestEvent());
            cts.Cancel();

            // The wake action turns the flags on again.
            Assert.NotEqual(0u, config.SubsystemConfiguration.ToFlags());
            foreach (var id in new long[] { 3, 4, 5 })
                Assert.Contains("\"SUCCESS\"", server.Results[id]);
            // Log collection posts to the given upload_url with the configured field k5 and a file
            // named log_collection.zip.
            Assert.Contains(server.Sent(), r => r.StartsWith("POST /upload") && r.Contains("k5") && r.Contains("log_collection.zip"));
            Assert.Contains("\"FAILED\"", server.Results[6]);
            Assert.Contains("Unexpected update package contents", server.Results[7]);
        }

        [Fact]
        public async Task UpdateRunsUpdaterAndAuditsItsLastLine()
        {
            var log = Path.Combine(MivoRia.SwellCommon.GetLogPath(), "swellupdate.log");
            // The audit reads the version of quamedor.exe next to the running program, as the build lays it out.
            File.Copy(typeof(Program).Assembly.Location, AppContext.BaseDirectory + "quamedor.exe", true);
            using var package = new MemoryStream();
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create))
            {
                var entry = zip.CreateEntry("SwellUpdate.exe");
                // Sets a Unix mode in the high 16 bits: octal 100755 (decimal 33261) marks an
                // executable regular file, so the script can run once extracted.
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var script = new StreamWriter(entry.Open());
                // Two lines, as README's test updater leaves; the last one is audited.
                script.Write($"#!/bin/sh\nprintf 'SwellUpdate updating for action %s\\nSwellUpdate exiting with return code 0 level %s asset %s actionid: %s\\n' $3 $1 $2 $3 >> {log}\n");
            }
            server.Files["/swell.zip"] = package.ToArray();
            var hash = Convert.ToHexString(SHA256.HashData(package.ToArray()));
            // One update action, id 8, whose hash matches the package served at /swell.zip.
            server.Actions = $"{{\"actions\":[{{\"id\":8,\"update\":{{\"version\":{{\"major\":2}},\"download_url\":\"http://server/swell.zip\",\"binary_sha256\":\"{hash}\"}}}}]}}";
            ForwarderEventsQueue.GetInstance().AddHostInfo(new HostInfo { HostName = "test" });
            // The queue may hold events loaded from the data folder; only newer ones count.
            var seen = ForwarderEventsQueue.GetInstance().Serialize(new());

            using var cts = new CancellationTokenSource();
            try
            {
                // Awaiting Receive means the update has finished before the token is cancelled.
                await new ActionsEventSource(factory, StartBus(cts.Token)) { Token = cts.Token }.Receive(new ActionRequestEvent());
            }
            finally
            {
                cts.Cancel();
                // The updater log is removed even when the action throws, so the next audit test
                // starts from its own log.
                File.Delete(log);
            }

            var hosts = new List<ForwarderEventsQueue.HostEvents>();
            ForwarderEventsQueue.GetInstance().Serialize(hosts);
            // The expected line assumes the updater gets the log level, the asset id and the
            // action id as its first three arguments, in the order the script prints them.
            var line = $"SwellUpdate exiting with return code 0 level {config.GetLogLevel()} asset asset1 actionid: 8";
            // Only events with a seqno above the baseline count. The message must start with the
            // updater's last line and end with the action id.
            Assert.Contains(hosts.SelectMany(h => h.EventLog), e => e.Seqno > seen && e.Type == EventType.AUDIT_UPDATE_COMPLETED
                && e.DetailsAuditLog.Message.StartsWith(line + ". New version") && e.DetailsAuditLog.Message.EndsWith("ActionId=8"));
        }

        // The driver stand-in reads its watched folder with getenv, which Environment does not reach.
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public async Task UpdateCancelledBeforeItsUpdaterStartsTurnsAntiTamperBackOn()
        {
            setenv("QUAMEDOR_DRIVER_WATCH", Directory.CreateTempSubdirectory("tamper").FullName, 1);
            var driver = DriverConnection.GetInstance();
            // 0 from OpenDriverConnectionIf is taken as an open connection.
            Assert.Equal(0u, driver.OpenDriverConnectionIf());
            // Tracing restarted for this handle, so that its diagnostics reach the kernel log.
            driver.SWEnableKernelTrace(false);
            driver.SWEnableKernelTrace(true);
            var package = Zip("SwellUpdate.exe");
            server.Files["/cancel.zip"] = package;
            server.Actions = $"{{\"actions\":[{{\"id\":9,\"update\":{{\"version\":{{\"major\":2}},\"download_url\":\"http://server/cancel.zip\",\"binary_sha256\":\"{Convert.ToHexString(SHA256.HashData(package))}\"}}}}]}}";
            using var cts = new CancellationTokenSource();
            // The service stops while the package downloads.
            server.Requested = path => { if (path == "/cancel.zip") cts.Cancel(); };
            try
            {
                await new ActionsEventSource(factory, StartBus(cts.Token)) { Token = cts.Token }.Receive(new ActionRequestEvent());
                driver.SWPrintDiagnostics();
                var kernelLog = MivoRia.SwellCommon.CreateLogFileName(MivoRia.SwellCommon.LogFileType.Kernel);
                // Only the newest diagnostics line is checked, and it must report "tamper 1,".
                Assert.Contains("tamper 1,", File.ReadLines(kernelLog).Last(l => l.Contains("diagnostics:")));
            }
            finally
            {
                // Cleared so later requests do not call Cancel on this test's token source, which
                // is disposed when the method returns.
                server.Requested = null;
                driver.CloseDriverConnection();
            }
        }

        [Fact]
        public void UpdateOfAPreReleaseVersionIsAudited()
        {
            var log = Path.Combine(MivoRia.SwellCommon.GetLogPath(), "swellupdate.log");
            var exe = AppContext.BaseDirectory + "quamedor.exe";
            // quamedor.exe of a pre-release build, whose file version's patch part carries a suffix.
            var assembly = new PersistedAssemblyBuilder(new AssemblyName("quamedor"), typeof(object).Assembly);
            // File version "2.1.3-beta+5" is expected to be audited as Major=2, Minor=1, Patch=3,
            // with the suffix after the patch digits dropped.
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "2.1.3-beta+5" }));
            assembly.DefineDynamicModule("quamedor");
            ForwarderEventsQueue.GetInstance().AddHostInfo(new HostInfo { HostName = "test" });
            var seen = ForwarderEventsQueue.GetInstance().Serialize(new());
            try
            {
                assembly.Save(exe);
                config.DeleteValue(Configuration._lastUpdateTime);
                // Here the last line has no level or asset, unlike the one the script test writes;
                // the audit still has to take the action id 10 from it.
                File.WriteAllText(log, "SwellUpdate updating for action 10\nSwellUpdate exiting with return code 0 actionid: 10\n");
                ServiceWorker.DetectAndAuditProductUpdate(config);
            }
            finally
            {
                File.Delete(log);
                // Back to the copy of the assembly that the build lays there.
                File.Copy(typeof(Program).Assembly.Location, exe, true);
            }

            var hosts = new List<ForwarderEventsQueue.HostEvents>();
            ForwarderEventsQueue.GetInstance().Serialize(hosts);
            Assert.Contains(hosts.SelectMany(h => h.EventLog), e => e.Seqno > seen && e.Type == EventType.AUDIT_UPDATE_COMPLETED
                && e.DetailsAuditLog.Message.EndsWith("New version: Major=2, Minor=1, Patch=3, ActionId=10"));
        }

        [Fact]
        public void LogCollectionGoesOnPastALockedLogFile()
        {
            // A Guid in "N" format gives a name that no earlier run left behind.
            var locked = Path.Combine(MivoRia.SwellCommon.GetLogPath(), $"locked-{Guid.NewGuid():N}.log");
            // Folders that exist before collection, so any folder it creates and leaves behind can
            // be found.
            var folders = Directory.GetDirectories(MivoRia.SwellCommon.GetAppDataPath());
            try
            {
                // FileShare.None keeps the file unreadable while collection runs, yet collection
                // must still report success.
                using (new FileStream(locked, FileMode.Create, FileAccess.Write, FileShare.None))
                    Assert.True(DiagnosticCollectionAction.RunLogCollection());
                // Its temporary folder is removed.
                Assert.Empty(Directory.GetDirectories(MivoRia.SwellCommon.GetAppDataPath()).Except(folders));
            }
            finally
            {
                File.Delete(locked);
            }
        }

        class TestEvent(int id) : IEvent
        {
            public int GetEventId() => id;
        }

        // Records each event it takes, and fails as it takes a FILE_EXCLUDED_EVENT.
        class TestConsumer : IEventConsumer
        {
            /// <summary>
            /// Locked because the bus delivers on its own tasks while the test polls the count.
            /// </summary>
            public readonly List<int> Received = new();

            public Task<bool> Receive(IEvent e)
            {
                lock (Received) Received.Add(e.GetEventId());
                if (e.GetEventId() == (int)EventID.FILE_EXCLUDED_EVENT)
                    throw new InvalidOperationException("consumer failed");
                return Task.FromResult(true);
            }
        }

        [Fact]
        public async Task BusDispatchesOnAfterAConsumerFailsOrAnEventHasNoName()
        {
            using var cts = new CancellationTokenSource();
            var bus = StartBus(cts.Token);
            var consumer = new TestConsumer();
            // 7 is no EventID, so the event log has no name for it.
            var ids = new[] { (int)EventID.FILE_EXCLUDED_EVENT, 7, (int)EventID.POLICY_ACTIVE_EVENT };
            try
            {
                // One consumer is registered for all three ids, including the one that has no
                // name.
                foreach (var id in ids)
                    bus.RegisterConsumer(consumer, id);
                foreach (var id in ids)
                    await bus.DispatchEvent(new TestEvent(id));
                // Passes only if all three events reach the consumer: the first one throws and the
                // second has no name, yet dispatch goes on to the third.
                Assert.True(SpinWait.SpinUntil(() => { lock (consumer.Received) return consumer.Received.Count == ids.Length; }, 5000));
            }
            finally
            {
                cts.Cancel();
            }
        }

        [Fact]
        public async Task UnavailableServerSuspendsUntilRetryAfter()
        {
            using var cts = new CancellationTokenSource();
            var bus = StartBus(cts.Token);
            // 503 with Retry-After of 1 s. The request is not retried, and the delay is stored for
            // the caller.
            server.ActionsStatus = HttpStatusCode.ServiceUnavailable;
            await new ActionsEventSource(factory, bus) { Token = cts.Token }.Receive(new ActionRequestEvent());
            server.ActionsStatus = HttpStatusCode.OK;
            Assert.True(config.IsServerCommunicationSuspended);
            var resume = config.ServerCommunicationResumeDate;
            // The resume date is expected to lie ahead of now, based on the 1 s delay.
            Assert.True(resume > DateTimeOffset.Now);

            var metadata = server.Count("PUT /v1/assets/asset1/metadata");
            _ = HeartbeatWorker.CreateWorker(bus, config, cts.Token);
            // The heartbeat's metadata PUT is awaited for up to 10 s; it is expected to arrive
            // only once the resume date has passed.
            Assert.True(SpinWait.SpinUntil(() => server.Count("PUT /v1/assets/asset1/metadata") > metadata, 10000));
            Assert.True(DateTimeOffset.Now >= resume);
            cts.Cancel();
            // After communication resumes, the suspension flag reads false.
            Assert.False(config.IsServerCommunicationSuspended);
        }
    }
}
