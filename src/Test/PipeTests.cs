using System.IO.Pipes;
using Google.Protobuf;
using QuameDor;
using QuameDor.EventLog;
using QuameDor.Events;
using QuameDor.EventSources;
using Xunit;

namespace Test
{
    // Part of CoreTests, to share its server and configuration and run in sequence with it.
    public partial class CoreTests
    {
        [Fact]
        public async Task PipeClientIsAnsweredAfterEventRecordedAndPolicyFetched()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var writer = new EventLogWriter();
            var bus = new EventBus(writer);
            new PolicyEventSource(factory, bus) { Token = cts.Token };
            bus.InitializeConsumers(config, cts.Token);
            _ = bus.Run(cts.Token);
            new EventLogIPC(writer, bus);
            SysMonWorker.PipeName = "quamedor-test-" + Guid.NewGuid().ToString("N");
            var worker = SysMonWorker.CreateWorker(cts.Token);

            using var client = new NamedPipeClientStream(".", SysMonWorker.PipeName, PipeDirection.InOut);
            await client.ConnectAsync(cts.Token);
            // The policy event is dispatched once the policy is fetched; its record ends the wait.
            var sent = new[] {
                new ForwarderComm { LogCollection = new LogCollection { Command = LogCommand.Start } },
                new ForwarderComm { DispatchEvent = new DispatchEvent { DispatchType = DispatchType.PolicyRequest } },
                new ForwarderComm { WaitEvent = new WaitForEvent { Type = EventID.POLICY_EVENT.ToString() } },
            };
            foreach (var message in sent)
            {
                message.WriteDelimitedTo(client);
                client.Flush();
                Assert.Equal(message, await Task.Run(() => ForwarderComm.Parser.ParseDelimitedFrom(client)).WaitAsync(cts.Token));
            }

            cts.Cancel();
            await worker;
        }
    }
}
