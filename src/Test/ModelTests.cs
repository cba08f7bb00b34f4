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
            policy = JsonSerializer.Deserialize<AssetPolicy>(JsonSerializer.Serialize(policy));
            Assert.True(policy.GetOverride(ForwarderOverrideType.ETWOverrides, out var etw));
            Assert.Equal(1, etw);
            Assert.True(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out var driver));
            Assert.Equal(2, driver);
        }

        [Fact]
        public void TestSleepModeFlags() {
            uint awake = new SubsystemConfiguration().ToFlags();

            // The stored 0 of sleep mode reads back as asleep; waking turns every subsystem on again.
            var loaded = new SubsystemConfiguration();
            loaded.FromFlags(0);
            Assert.False(loaded.PolicyRequestEnabled || loaded.BackgroundScannerEnabled || loaded.RealtimeProcessingEnabled);
            loaded.EnableSleepMode(false);
            Assert.Equal(awake, loaded.ToFlags());
        }

        private static FileSightingEvent Sighting(uint zoneId) {
            var file = new FileDescriptor() {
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
            Assert.Equal(1ul, store.ProcessFileEvents(new[] { Sighting(3) }));
            // An equal origin in a new object is a duplicate; a changed origin replaces the record.
            Assert.Equal(0ul, store.ProcessFileEvents(new[] { Sighting(3) }));
            Assert.Equal(1ul, store.ProcessFileEvents(new[] { Sighting(4) }));
        }
    }
}
