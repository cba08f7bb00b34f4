using System.IO.Pipes;
using System.Net;
using Google.Protobuf;
using QuameDor;
using QuameDor.EventLog;
using QuameDor.EventSources;
using Xunit;

namespace Test {
    public class PipeTests {

        [Fact]
        public async Task PipeClientIsAnsweredAfterEventRecordedAndPolicyFetched() {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            SysMonWorker.PipeName = "quamedor-test-" + Guid.NewGuid().ToString("N");
            int policyRequests = 0;
            var factory = new TestClientFactory(request => {
                Assert.EndsWith("/policy", request.RequestUri.AbsolutePath);
                Interlocked.Increment(ref policyRequests);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"environment_id\": \"env\"}") };
            });
            var bus = new EventBus(EventLogWriter.Instance);
            var policySource = new PolicyEventSource(factory, bus) { Token = cts.Token };
            bus.InitializeConsumers(RegistryConfiguration.Instance, cts.Token);
            Task busTask = bus.Run(cts.Token);
            new EventLogIPC(EventLogWriter.Instance, bus);
            Task worker = SysMonWorker.CreateWorker(cts.Token);

            using var client = new NamedPipeClientStream(".", SysMonWorker.PipeName, PipeDirection.InOut);
            await client.ConnectAsync(cts.Token);
            // The policy event is dispatched once the policy is fetched, so its record means both.
            var sent = new[] {
                new ForwarderComm { LogCollection = new LogCollection { Command = LogCommand.Start } },
                new ForwarderComm { DispatchEvent = new DispatchEvent { DispatchType = DispatchType.PolicyRequest } },
                new ForwarderComm { WaitEvent = new WaitForEvent { Type = EventBus.ConvertEventIdToString(1) } },
            };
            foreach (var message in sent) {
                message.WriteDelimitedTo(client);
                client.Flush();
                Assert.Equal(message, await Task.Run(() => ForwarderComm.Parser.ParseDelimitedFrom(client)).WaitAsync(cts.Token));
            }
            Assert.Equal(1, policyRequests);

            cts.Cancel();
            await worker;
        }
    }
}
