using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Channels;
using Xunit;
using QuameDor;
using QuameDor.ApiModels;
using QuameDor.EventConsumers;
using QuameDor.EventLog;
using QuameDor.Events;

namespace Test {
    /// <summary>
    /// Shares the configuration and driver singletons with CoreTests, hence one collection.
    /// </summary>
    [Collection("Configuration")]
    public class RealtimeTests {

        // The driver stand-in reads its watched folder with getenv, which Environment does not reach.
        [DllImport("libc", SetLastError = true)]
        private static extern int setenv(string name, string value, int overwrite);

        // Allows the driver, points it at a new folder and starts the worker once it is connected.
        private static (string, Channel<FileElement>, CancellationTokenSource, Task<RealtimeWorker>) Start() {
            string folder = Directory.CreateTempSubdirectory("realtime").FullName;
            setenv("QUAMEDOR_DRIVER_WATCH", folder, 1);
            RegistryConfiguration.Instance.AssetPolicy = new AssetPolicy { RealtimeScanEnabled = true };
            FileSelection.GetInstance().SetExtension(new List<string> { "txt" });
            FileSelection.PolicyConsumedEvent.Set();

            var channel = Channel.CreateUnbounded<FileElement>();
            var cts = new CancellationTokenSource();
            var worker = RealtimeWorker.CreateWorker(channel.Writer, IntPtr.Zero, cts.Token);
            Assert.True(SpinWait.SpinUntil(() => DriverConnection.GetInstance().IsDriverConnected(), 5000));
            return (folder, channel, cts, worker);
        }

        private static async Task<string> Next(Channel<FileElement> channel, int milliseconds) {
            using var timeout = new CancellationTokenSource(milliseconds);
            var element = await channel.Reader.ReadAsync(timeout.Token);
            Assert.Equal(FileElementSource.Realtime, element.Source);
            return element.Filename;
        }

        [Fact]
        public async Task TestWrittenFileReachesRealtimeChannel() {
            var (folder, channel, cts, worker) = Start();
            string file = Path.Combine(folder, "a.txt");
            File.WriteAllText(file, "content");
            Assert.Equal(file, await Next(channel, 5000));

            cts.Cancel();
            await worker;
            Assert.False(DriverConnection.GetInstance().IsDriverConnected());
        }

        [Fact]
        public async Task TestPolicyDisablingDriverUnloadsFilter() {
            var config = RegistryConfiguration.Instance;
            var consumer = new PolicyEventConsumer(new EventBus(EventLogWriter.Instance), config, CancellationToken.None);
            // The driver service's key, as the installer leaves it (a folder in the registry stand-in).
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("QUAMEDOR_REGISTRY_ROOT"),
                "HKEY_LOCAL_MACHINE/system/currentcontrolset/services", DriverLibrary.DRIVER_SERVICE_NAME));
            using var driver = new MivoRia.ServiceManager(DriverLibrary.DRIVER_SERVICE_NAME);

            await consumer.Receive(new PolicyEvent { Policy = new AssetPolicy { RealtimeScanEnabled = true } });
            Assert.True(driver.GetState(out var state) && state == ServiceControllerStatus.Running);
            await consumer.Receive(new PolicyEvent { Policy = new AssetPolicy { RealtimeScanEnabled = false } });
            Assert.True(driver.GetState(out state) && state == ServiceControllerStatus.Stopped);
        }

        [Fact]
        public async Task TestLockedFileStaysLockedUntilItsLastHolderUnlocks() {
            var (folder, channel, cts, worker) = Start();
            string file = Path.Combine(folder, "locked.bin");
            File.WriteAllText(file, "content");
            try {
                var first = DriverConnection.GetInstance().SWLockFile(file);
                var second = DriverConnection.GetInstance().SWLockFile(file);
                first.Unlock();
                // The driver's lock holds the file against other openers until the second unlock.
                Assert.Throws<IOException>(() => File.ReadAllText(file));
                second.Unlock();
                Assert.Equal("content", File.ReadAllText(file));
            }
            finally {
                cts.Cancel();
                await worker;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TestNameCacheForwardsOnlyNewOrReplacedFiles() {
            var worker = RealtimeWorker.GetReadInstance();
            string file = Path.Combine(Directory.CreateTempSubdirectory("namecache").FullName, "a.txt");
            File.WriteAllText(file, "content");
            Assert.True(worker.CheckNameCache(file, new byte[] { 1 }, FileElementSource.ETW));
            Assert.False(worker.CheckNameCache(file, new byte[] { 1 }, FileElementSource.Realtime));
            // Another file id under the same name is a new file.
            Assert.True(worker.CheckNameCache(file, new byte[] { 2 }, FileElementSource.Realtime));
        }
    }
}
