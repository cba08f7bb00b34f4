/*
 * Checks that a program started while a policy sets the driver override to 1 is forwarded from the
 * ETW worker with source ETW and logged as an image load event. The test marks the event log
 * writer started, starts the worker on an unbounded channel and sends the policy through the
 * policy consumer. It then reads until an element for /bin/sleep arrives. One token with a 30
 * second limit bounds every wait and then stops the worker.
 */
using System.Diagnostics;
using System.Threading.Channels;
using QuameDor;
using QuameDor.ApiModels;
using QuameDor.EventConsumers;
using QuameDor.EventLog;
using QuameDor.Events;
using Xunit;

namespace Test
{
    // Part of CoreTests, to share its configuration and run in sequence with it.
    public partial class CoreTests
    {
        [Fact]
        public async Task EtwForwardsStartedProgramWhenDriverOverriddenOff()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            EventLogWriter.Instance.LogWriterState = LogWriterState.STARTED;
            var channel = Channel.CreateUnbounded<FileElement>();
            var worker = ETWWorker.CreateWorker(channel.Writer, cts.Token, config);
            var policy = new AssetPolicy { RealtimeScanEnabled = true };
            policy.Overrides.Add(new ForwarderOverride { Type = ForwarderOverrideType.DriverOverrides, Value = 1 });
            await new PolicyEventConsumer(new EventBus(EventLogWriter.Instance), config, cts.Token).Receive(new PolicyEvent { Policy = policy });

            // Programs already running when the session opens are not reported, so one starts every half second.
            FileElement element;
            // The timer fires at once and then every 500 ms; it stops when the using block ends.
            using (new Timer(_ => Process.Start("/bin/sleep", "1").Dispose(), null, 0, 500))
            {
                // Elements for other programs on the machine are skipped until a path ending in
                // /sleep arrives.
                do element = await channel.Reader.ReadAsync(cts.Token);
                while (!element.Filename.EndsWith("/sleep"));
            }
            Assert.Equal(FileElementSource.ETW, element.Source);
            await Task.Run(() => QuameDor.EventLog.EventLog.Instance.WaitForEvent(new QuameDor.EventLog.Event { Type = "ImageLoadEvent", FilePath = element.Filename })).WaitAsync(cts.Token);

            cts.Cancel();
            // WaitAsync throws TimeoutException if the worker has not ended five seconds after
            // cancellation.
            await worker.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }
}
