/*
 * Runs Worker on the thread pool and gives it a timed pause between server contacts that an event
 * can cut short. CreateWorker builds the instance and returns a task that completes only after
 * Worker has finished. IsServerCommunicationSuspended decides the kind of wait. When communication
 * is not suspended, it hands out the configuration's event so YieldAsync can wake early. When it
 * is suspended, it hands out null, so the wait is a plain delay that may be stretched up to the
 * resume time.
 */
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using static QuameDor.GlobalVariables;

namespace QuameDor
{
    public partial class HeartbeatWorker
    {
        private readonly CancellationToken _cancellationToken;
        private readonly EventBus _bus;
        readonly public Configuration _configuration;
        readonly private string _moduleName = nameof(HeartbeatWorker);

        private HeartbeatWorker(EventBus bus, Configuration configuration, CancellationToken cancellationToken)
        {
            _bus = bus;
            _cancellationToken = cancellationToken;
            _configuration = configuration;
        }

        async private Task<HeartbeatWorker> Init()
        {
            // Because of this await, the returned task tracks the worker's whole run, not just its
            // start. The token only keeps Worker from starting if it is already cancelled.
            await Task.Run(() => Worker(), _cancellationToken);
            return this;
        }

        public static Task<HeartbeatWorker> CreateWorker(EventBus bus, Configuration configuration, CancellationToken cancellationToken)
        {
            var worker = new HeartbeatWorker(bus, configuration, cancellationToken);
            return worker.Init();
        }

        async private Task YieldAsync(int communicationIntervalMs, WaitHandle? serverCommunicationSuspendedEvent)
        {
            Log.Logger.Information($"{_moduleName}: Waiting {communicationIntervalMs / MILLISECONDS_PER_SECOND} seconds to re-send metadata and request policy.");
            if (serverCommunicationSuspendedEvent == null)
            {
                // With no event, cancellation surfaces as a TaskCanceledException from Task.Delay.
                await Task.Delay(communicationIntervalMs, _cancellationToken);
            }
            else
            {
                var delayTask = Task.Delay(communicationIntervalMs, _cancellationToken);
                var tcs = new TaskCompletionSource<bool>();
                RegisteredWaitHandle? eventWaitHandle = null;
                try
                {
                    // The event is waited on with no timeout and only once, so timedOut is false
                    // and the completion source is set to true when the event is signalled.
                    // WhenAny returns on whichever comes first, the interval or the event, and
                    // does not throw when the delay is cancelled.
                    eventWaitHandle = ThreadPool.RegisterWaitForSingleObject(serverCommunicationSuspendedEvent, (state, timedOut) => ((TaskCompletionSource<bool>)state!).TrySetResult(!timedOut), tcs, Timeout.Infinite, true);
                    await Task.WhenAny(delayTask, tcs.Task);
                }
                finally
                {
                    // Unregistering in finally releases the thread-pool wait whichever task won,
                    // so no registration is left behind after each pause.
                    eventWaitHandle?.Unregister(null);
                }
            }
        }

        private bool IsServerCommunicationSuspended(ref int communicationIntervalMs, out WaitHandle? serverCommunicationSuspendedEvent)
        {
            if (!_configuration.IsServerCommunicationSuspended)
            {
                serverCommunicationSuspendedEvent = _configuration.GetServerCommunicationSuspendedEvent();
                return false;
            }

            serverCommunicationSuspendedEvent = null;
            DateTimeOffset? resumeDate = _configuration.ServerCommunicationResumeDate;
            if (resumeDate != null)
            {
                var now = DateTimeOffset.Now;
                if (resumeDate > now)
                {
                    // Stretches the wait to reach the resume time, e.g. a resume 90 seconds away
                    // gives 90000 ms; a past resume date keeps the caller's interval. A resume
                    // further than int.MaxValue ms away gives int.MaxValue (the cast saturates),
                    // and the worker waits again for the rest.
                    communicationIntervalMs = (int)Math.Round(((DateTimeOffset)resumeDate).Subtract(now).TotalMilliseconds);
                }
            }

            return true;
        }
    }
}
