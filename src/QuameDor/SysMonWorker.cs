using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Serilog;
using QuameDor.EventLog;

namespace QuameDor
{
    /// <summary>
    /// The service's local pipe (a Unix domain socket off Windows). Each client sends
    /// length-delimited ForwarderComm messages; each is carried out by EventLogIPC.Instance and then
    /// answered, in order: the same message when it was carried out, an empty ForwarderComm when it
    /// failed. Runs until cancelled; the task CreateWorker returns ends with the worker.
    /// </summary>
    public class SysMonWorker
    {
        private static readonly string _moduleName = "SysMonWorker";

        // Tests use a name of their own.
        internal static string PipeName = "quamedor";

        private readonly CancellationToken _cancellationToken;

        private SysMonWorker(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        private async Task<SysMonWorker> Init()
        {
            await Task.Run(() => Worker(), _cancellationToken);
            return this;
        }

        public static Task<SysMonWorker> CreateWorker(CancellationToken cancellationToken)
        {
            var worker = new SysMonWorker(cancellationToken);
            return worker.Init();
        }

        private async Task Worker()
        {
            Log.Logger.Information($"{_moduleName}: Listening on pipe {PipeName}");
            List<Task> clients = new List<Task>();
            while (!_cancellationToken.IsCancellationRequested)
            {
                // A pipe that cannot be made faults the worker. A new instance listens while
                // earlier clients are served.
                NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(_cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    break;
                }
                clients.RemoveAll(client => client.IsCompleted);
                clients.Add(Serve(pipe));
            }
            await Task.WhenAll(clients);
            Log.Logger.Information($"{_moduleName}: Operation cancelled");
        }

        private async Task Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                Log.Logger.Information($"{_moduleName}: Client connected");
                try
                {
                    while (true)
                    {
                        // The blocking read is left behind on cancellation; disposing the pipe ends it.
                        ForwarderComm message = await Task.Run(() => ForwarderComm.Parser.ParseDelimitedFrom(pipe)).WaitAsync(_cancellationToken);
                        bool handled = await EventLogIPC.Instance.Handle(message, _cancellationToken);
                        (handled ? message : new ForwarderComm()).WriteDelimitedTo(pipe);
                        pipe.Flush();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e) when (e is IOException || e is InvalidProtocolBufferException)
                {
                    // The client left or sent something that is no ForwarderComm.
                    Log.Logger.Information($"{_moduleName}: Client disconnected: {e.Message}");
                }
            }
        }
    }
}
