using Serilog;
using QuameDor.Events;
using static QuameDor.GlobalVariables;

namespace QuameDor
{
    public partial class HeartbeatWorker
    {
        private const int HEARTBEAT_INTERVAL_MS = 5 * 60 * MILLISECONDS_PER_SECOND;

        /// <summary>
        /// Sends metadata and requests the policy every interval. While server communication is
        /// suspended it only waits, and resumes once the suspension's resume time has passed.
        /// </summary>
        private async Task Worker()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                try
                {
                    int intervalMs = HEARTBEAT_INTERVAL_MS;
                    if (IsServerCommunicationSuspended(ref intervalMs, out var suspendedEvent))
                    {
                        // Without a resume date the wait is one interval; with one, until it has passed.
                        var resumeDate = _configuration.ServerCommunicationResumeDate;
                        if (resumeDate == null || resumeDate > DateTimeOffset.Now)
                        {
                            await YieldAsync(intervalMs, suspendedEvent);
                            if (resumeDate != null || _cancellationToken.IsCancellationRequested)
                            {
                                continue;
                            }
                        }
                        Log.Logger.Information($"{_moduleName}: Resuming server communication");
                        _configuration.ResumeServerCommunication();
                        continue;
                    }

                    await _configuration.SendMetadata(_cancellationToken);
                    await _bus.DispatchEvent(new PolicyRequestEvent());

                    await YieldAsync(intervalMs, suspendedEvent);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }
}
