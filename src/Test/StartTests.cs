using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MivoRia;
using QuameDor;
using QuameDor.http;
using Xunit;

namespace Test
{
    // Part of CoreTests, to share its server and configuration and run in sequence with it.
    public partial class CoreTests
    {
        // Builds and starts the service's host on the test server, runs whileRunning, then stops it
        // and waits for ServiceWorker to end.
        static async Task RunServiceAsync(Func<ServiceWorker, Task> whileRunning)
        {
            SysMonWorker.PipeName = "quamedor-test-" + Guid.NewGuid().ToString("N");
            try
            {
                using var host = Program.CreateHostBuilder(Array.Empty<string>())
                    .ConfigureServices(s => s.AddHttpClient(HttpConstants.ASSET_NAMED_CLIENT).ConfigurePrimaryHttpMessageHandler(() => server))
                    .Build();
                var worker = host.Services.GetServices<IHostedService>().OfType<ServiceWorker>().Single();
                await host.StartAsync();
                await whileRunning(worker);

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await host.StopAsync(cts.Token);
                await worker.ExecuteTask.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.True(worker.ExecuteTask.IsCompletedSuccessfully);
            }
            finally
            {
                config.ClientFactory = factory;
                DriverConnection.GetInstance().CancellationToken = CancellationToken.None;
            }
        }

        [Fact]
        public async Task HostBuildsAndServiceWorkerStartsAndStops()
        {
            config.DeleteValue(Configuration._assetIdName);
            config.SetValue(Configuration._envIdName, "env1");
            config.SetValue(Configuration._tokenName, "refused");
            var registrations = server.Count("POST /v202112/assets");
            try
            {
                await RunServiceAsync(async worker =>
                {
                    // The refused registration keeps the worker waiting to retry until it is stopped.
                    for (int i = 0; i < 100 && server.Count("POST /v202112/assets") == registrations; i++)
                        await Task.Delay(100);
                    Assert.False(worker.ExecuteTask.IsCompleted);
                    Assert.Equal(registrations + 1, server.Count("POST /v202112/assets"));
                });
            }
            finally
            {
                config.SetValue(Configuration._assetIdName, "asset1");
            }
        }

        [Fact]
        public void MaintenanceTokenIsRefusedOrItsParametersReported()
        {
            string run(string arg)
            {
                var output = new StringWriter();
                var console = Console.Out;
                Console.SetOut(output);
                try { Program.Main(new[] { arg }); }
                finally { Console.SetOut(console); }
                return output.ToString();
            }

            Assert.Contains("Failed to apply maintenance token", run("-mainttoken=TOKEN"));
            Assert.Contains("token not specified", run("-mainttoken="));
            var installFolder = config.GetInstallFolder();
            config.DeleteValue(Configuration._installFolderName);
            try
            {
                Assert.Contains("install path not found", run("-mainttoken=TOKEN"));
            }
            finally
            {
                config.SetValue(Configuration._installFolderName, installFolder);
            }
        }

        static int RateControlAlerts()
        {
            var hosts = new List<ForwarderEventsQueue.HostEvents>();
            ForwarderEventsQueue.GetInstance().Serialize(hosts);
            return hosts.SelectMany(h => h.EventLog).Count(e => e.Type == EventType.ALERT_RATE_CONTROL_FAILED);
        }

        [Fact]
        public async Task ServiceCapsItsRatesAndPriorityWhileItRunsAndLiftsThemAtStop()
        {
            var alerts = RateControlAlerts();
            var values = new Dictionary<string, object>
            {
                [Configuration._CPULimit] = 50, [Configuration._NetLimit] = 100, [Configuration._IOPSLimit] = 200,
                [Configuration._MBPSLimit] = 10, [Configuration._ProcessPriorityClass] = "BelowNormal",
                // No scan of the machine starts, whatever scan signal another test left.
                [ScanConfiguration._backscanStatusName] = (int)BackscanStatus.COMPLETE, [ScanConfiguration._fullVolumeScanName] = 0,
            };
            foreach (var (name, value) in values)
                config.SetValue(name, value);
            server.Actions = "{}";
            try
            {
                await RunServiceAsync(worker =>
                {
                    Assert.True(SpinWait.SpinUntil(() => Process.GetCurrentProcess().PriorityClass == ProcessPriorityClass.BelowNormal, 10000));
                    Assert.True(RateController.IsCPULimitConfigured && RateController.IsNetLimitConfigured && RateController.IsDiskLimitConfigured);
                    return Task.CompletedTask;
                });
                Assert.False(RateController.IsCPULimitConfigured || RateController.IsNetLimitConfigured || RateController.IsDiskLimitConfigured);
                Assert.Equal(ProcessPriorityClass.Normal, Process.GetCurrentProcess().PriorityClass);
                Assert.Equal(alerts, RateControlAlerts());
            }
            finally
            {
                foreach (var name in values.Keys)
                    config.DeleteValue(name);
            }
        }

        [Fact]
        public void ProcessPriorityClassIsTakenOnlyWhenAllowed()
        {
            try
            {
                config.SetValue(Configuration._ProcessPriorityClass, " belownormal ");
                Assert.Equal(ProcessPriorityClass.BelowNormal, config.GetDesiredProcessPriorityClass());
                config.SetValue(Configuration._ProcessPriorityClass, "High");
                Assert.Equal(ProcessPriorityClass.Normal, config.GetDesiredProcessPriorityClass());
            }
            finally
            {
                config.DeleteValue(Configuration._ProcessPriorityClass);
            }
        }

        [Fact]
        public void InstallCreatesCounterCategoryAndUninstallRemovesIt()
        {
            var category = PerformanceCounterInstaller.CounterCategory;
            // Installed first, so that uninstall has a category to remove.
            Program.Main(new[] { "install" });
            Program.Main(new[] { "uninstall" });
            Assert.False(PerformanceCounterCategory.Exists(category));

            Program.Main(new[] { "install" });
            Assert.Equal(Enum.GetNames<PerformanceCounters.CounterType>(),
                new PerformanceCounterCategory(category).GetCounters().Select(c => c.CounterName));
        }
    }
}
