/*
 * Three bus consumers. The policy consumer stores a received policy in the configuration and on
 * disk, pushes its exclusions and extensions to FileSelection, and applies the installation mode
 * when one is pending. It then signals that the policy was consumed, re-evaluates driver and ETW
 * state, and dispatches a PolicyActiveEvent. The other two log that a policy is active and delete
 * the uploaded log collection zip.
 */
using Serilog;
using QuameDor.Events;

namespace QuameDor.EventConsumers
{
    /// <summary>
    /// Applies a received policy: configuration, file selection, installation mode and driver
    /// state, then announces it with a PolicyActiveEvent.
    /// </summary>
    public class PolicyEventConsumer : IEventConsumer
    {
        private static readonly string _moduleName = "PolicyEventConsumer";
        private readonly EventBus _bus;
        private readonly Configuration _configuration;
        private readonly CancellationToken _cancellationToken;

        public PolicyEventConsumer(EventBus bus, Configuration configuration, CancellationToken cancellationToken)
        {
            _bus = bus;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
        }

        public async Task<bool> Receive(IEvent e)
        {
            // Other event types, and policy events without a policy, return false and change
            // nothing.
            if (e is not PolicyEvent policyEvent || policyEvent.Policy == null)
            {
                return false;
            }

            var policy = policyEvent.Policy;
            _configuration.AssetPolicy = policy;
            // A failed persist is only logged; the policy still takes effect in memory.
            if (!policy.Persist(_configuration))
            {
                Log.Logger.Error(_moduleName + ": Failed to persist the policy");
            }

            var selection = FileSelection.GetInstance();
            selection.SetRealtimeExclusions(policy.RealtimeExclusions);
            selection.SetBackscanExclusions(policy.BackscanExclusions);
            selection.SetExtension(policy.Extensions);

            // The flag is cleared after applying, so later policies leave the installation mode
            // alone until it is set pending again.
            if (_configuration.IsInstallationModePolicyEvaluationPending)
            {
                Log.Logger.Information($"{_moduleName}: Applying installation mode {policy.InstallationMode}");
                _configuration.SetInstallationMode(policy.InstallationMode);
                _configuration.IsInstallationModePolicyEvaluationPending = false;
            }

            // Set only after the file selection is updated, so anything woken by this event finds
            // the new exclusions and extensions in place.
            FileSelection.PolicyConsumedEvent.Set();
            DriverConnection.GetInstance().ReEvaluateDriverState();
            // ETW state is re-evaluated only when a worker instance exists.
            if (ETWWorker.GetInstance(out var etwWorker))
            {
                etwWorker.ReevaluateETWState();
            }

            Log.Logger.Information(_moduleName + ": Policy applied");
            // Dispatched only after every step above has run.
            await _bus.DispatchEvent(new PolicyActiveEvent());
            return true;
        }
    }

    public class PolicyActiveEventConsumer : IEventConsumer
    {
        private static readonly string _moduleName = "PolicyActiveEventConsumer";

        public Task<bool> Receive(IEvent e)
        {
            Log.Logger.Debug(_moduleName + ": Policy is active");
            // Logs for any event, but returns true only for a PolicyActiveEvent.
            return Task.FromResult(e is PolicyActiveEvent);
        }
    }

    /// <summary>
    /// Removes the log collection zip once the server has it.
    /// </summary>
    public class LogCollectionUploadedEventConsumer : IEventConsumer
    {
        private static readonly string _moduleName = "LogCollectionUploadedEventConsumer";

        public Task<bool> Receive(IEvent e)
        {
            if (e is not LogCollectionUploadedEvent)
            {
                return Task.FromResult(false);
            }

            try
            {
                // File.Delete does not throw when the file is already gone, so a repeated event
                // still returns true.
                File.Delete(Path.Combine(MivoRia.SwellCommon.GetAppDataPath(), "log_collection.zip"));
            }
            catch (Exception ex)
            {
                Log.Logger.Error($"{_moduleName}: Failed to delete log_collection.zip: {ex.Message}");
                // A failed delete is logged and returned as false, and the zip is left in place.
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }
    }
}
