/*
 * Runs a loop that dispatches an ActionRequestEvent on the event bus and then waits a configured
 * interval, until the cancellation token is signalled. CreateWorker builds the worker and returns
 * Init's task, which completes only after the loop ends.
 */
using static QuameDor.GlobalVariables;

namespace QuameDor
{
    public class ActionWorker
    {
        // Base interval for the worker thread
        public const int ACTION_WORKER_DEFAULT_INTERVAL_SECONDS = 1000;
        public const int ACTION_WORKER_MINIMUM_INTERVAL_SECONDS = 30;

        private readonly CancellationToken _cancellationToken;
        private readonly EventBus _bus;
        public readonly Configuration _configuration;
        private readonly string _moduleName = "ActionWorker";

        private ActionWorker(EventBus bus, Configuration configuration, CancellationToken cancellationToken)
        {
            _bus = bus;
            _cancellationToken = cancellationToken;
            _configuration = configuration;
        }

        // Initialize the worker
        private async Task<ActionWorker> Init()
        {
            // Run the worker on a thread pool thread and wait for it to finish
            await Task.Run(() => Worker(), _cancellationToken);

            return this;
        }

        // Create an instance of ActionWorker with bus, configuration, and cancellation token
        public static Task<ActionWorker> CreateWorker(EventBus bus, Configuration configuration, CancellationToken cancellationToken)
        {
            var actionWorker = new ActionWorker(bus, configuration, cancellationToken);
            return actionWorker.Init();
        }

        public async Task Worker()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                var intervalSeconds = _configuration.GetActionIntervalSeconds();
                if (intervalSeconds <= 0)
                {
                    intervalSeconds = ACTION_WORKER_DEFAULT_INTERVAL_SECONDS;
                }
                // Clamps the interval: a configured 0 becomes 1000 and stays 1000, while a
                // configured 10 becomes 30.
                intervalSeconds = Math.Max(intervalSeconds, ACTION_WORKER_MINIMUM_INTERVAL_SECONDS);

                // Dispatch comes before the wait, so the first request goes out as soon as the
                // loop starts.
                await _bus.DispatchEvent(new Events.ActionRequestEvent());
                try
                {
                    await Task.Delay(intervalSeconds * MILLISECONDS_PER_SECOND, _cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the delay is logged rather than rethrown; the loop
                    // condition then ends the loop and the task completes normally.
                    Serilog.Log.Logger.Information(_moduleName + ": Operation cancelled.");
                }
            }
        }
    }
}
