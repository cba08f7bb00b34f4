/*
 * Checks persistence and ordering rules of the API models. A policy's overrides keep their types
 * through a JSON write and read, whether given by name or by number. The event queue is saved by
 * its writer worker and loaded back, and it discards and renumbers events as the server reports
 * what it accepted. FileStore compares file origins by value, not by reference.
 */
using System.Text.Json;
using Xunit;
using QuameDor;
using QuameDor.ApiModels;

namespace Test {
    public class ModelTests {

        [Fact]
        public void TestOverrideTypeSurvivesWriteAndRead() {
            // A persisted policy is written and read back: each override keeps its type.
            var policy = JsonSerializer.Deserialize<AssetPolicy>(
                @"{""forwarder_overrides"": [{""type"": ""ETW_OVERRIDES"", ""value"": 1}, {""type"": 1, ""value"": 2}]}");
            // The first override is given by name and the second by number; the test expects 1 to
            // read back as DriverOverrides.
            policy = JsonSerializer.Deserialize<AssetPolicy>(JsonSerializer.Serialize(policy));
            Assert.True(policy.GetOverride(ForwarderOverrideType.ETWOverrides, out var etw));
            Assert.Equal(1, etw);
            Assert.True(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out var driver));
            Assert.Equal(2, driver);
        }

        [Fact]
        public async Task TestEventQueueIsSavedAndLoadedBack() {
            string file = Path.Combine(Directory.CreateTempSubdirectory("events").FullName, "events.json");
            var queue = new ForwarderEventsQueue(file);
            queue.AddHostInfo(new HostInfo { HostName = "host" });
            queue.AddAlertUpdateFailed("update failed", "7");
            queue.AddAuditLogSleepMode(true);
            // The revision 1003 is checked after loading.
            queue.AddTelemetryPerformanceCounters(DateTime.UtcNow, new TelemetryInterval(1, 0), new Dictionary<string, ulong> { ["FileScans"] = 3 }, 1003);

            // The writer the service runs saves the queue once events are added.
            using var cts = new CancellationTokenSource();
            var writer = queue.CreateWorker(cts.Token, 0);
            // The queue stops being dirty once the writer has saved it; the wait is capped at five
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => !queue.IsDirty(), 5000));
            cts.Cancel();
            await writer;

            // A new queue on the same file loads what was saved.
            var loaded = new ForwarderEventsQueue(file);
            var hosts = new List<ForwarderEventsQueue.HostEvents>();
            loaded.Serialize(hosts);
            var events = hosts.Single().EventLog;
            // The host info is not one of the events; only the three added events come back, in
            // order.
            Assert.Equal(new[] { EventType.ALERT_UPDATE_FAILED, EventType.AUDIT_SLEEP_MODE_ENABLED, EventType.TELEMETRY_PERFORMANCE_COUNTERS }, events.Select(e => e.Type));
            // An update-failed message is stored as "<message>. ActionId=<id>".
            Assert.Equal("update failed. ActionId=7", events[0].DetailsUpdateFailed.LogMessage);
            Assert.True(loaded.GetTelemetryPerformanceCounters(out _, out _, out var revision, out _));
            Assert.Equal(1003ul, revision);
        }

        private static IEnumerable<string> Messages(ForwarderEventsQueue queue) {
            var hosts = new List<ForwarderEventsQueue.HostEvents>();
            queue.Serialize(hosts);
            // Each event is shown as "seqno:message", with the message empty for events that are
            // not update-failed.
            return hosts.Single().EventLog.Select(e => $"{e.Seqno}:{e.DetailsUpdateFailed?.LogMessage}");
        }

        [Fact]
        public async Task TestEventQueueDiscardsAcceptedEventsRenumbersTheRestAndSavesTheEmptyQueue() {
            var folder = Directory.CreateTempSubdirectory("events");
            var queue = new ForwarderEventsQueue(Path.Combine(folder.FullName, "events.json"));
            using var cts = new CancellationTokenSource();
            try {
                queue.AddHostInfo(new HostInfo { HostName = "host" });
                queue.AddAlertUpdateFailed("bad manifest {", "1");
                queue.AddAlertUpdateFailed("b", "2");
                queue.AddAlertUpdateFailed("c", "3");
                Assert.Equal(new[] { "1:bad manifest {. ActionId=1", "2:b. ActionId=2", "3:c. ActionId=3" }, Messages(queue));

                // The server accepted the two oldest events, and next expects 3.
                queue.DiscardAcceptedEvents(2, 3);
                queue.AddAlertUpdateFailed("d", "4");
                Assert.Equal(new[] { "3:c. ActionId=3", "4:d. ActionId=4" }, Messages(queue));

                // The server accepted none and expects 1: the queue is renumbered in its order.
                queue.DiscardAcceptedEvents(0, 1);
                // The remaining 3 and 4 become 1 and 2.
                Assert.Equal(new[] { "1:c. ActionId=3", "2:d. ActionId=4" }, Messages(queue));

                // Once the server has every event, the writer saves the empty queue and is done.
                queue.DiscardAcceptedEvents(2, 3);
                Assert.Empty(Messages(queue));
                var writer = queue.CreateWorker(cts.Token, 0);
                Assert.True(SpinWait.SpinUntil(() => !queue.IsDirty(), 5000));
                cts.Cancel();
                await writer;
            }
            finally {
                cts.Cancel();
                folder.Delete(true);
            }
        }

        /// <summary>
        /// Every field is the same in each call except the web origin's zone.
        /// </summary>
        private static FileSightingEvent Sighting(uint zoneId) {
            var file = new FileDescriptor(null) {
                FilePath = @"C:\a.exe",
                ExpectedAttributes = new ExpectedAttributes {
                    Identifiers = new List<Dictionary<string, string>> { new() { ["sha256"] = "ab" } }
                },
                FileOriginDetails = new FileOrigin { Web = new FileOrigin.WebOrigin { ZoneId = zoneId, HostUrl = "http://h" } }
            };
            return new FileSightingEvent { SightingContext = FileSightingEvent.Create, FileDescriptor = file };
        }

        [Fact]
        public void TestFileStoreComparesOriginByValue() {
            var store = new FileStore();
            // The first sighting of the path creates a record.
            Assert.Equal(1ul, store.ProcessFileEvents(new[] { Sighting(3) }));
            // An equal origin in a new object is a duplicate; a changed origin replaces the record.
            Assert.Equal(0ul, store.ProcessFileEvents(new[] { Sighting(3) }));
            Assert.Equal(1ul, store.ProcessFileEvents(new[] { Sighting(4) }));
        }
    }
}
