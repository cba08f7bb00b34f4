/*
 * Runs a Windows background service that keeps volume mappings current through WMI, waits for the
 * asset to register, then runs a pipeline of workers joined by bounded channels until cancellation
 * or a worker fault. ExecuteAsync starts the WMI watchers and then runs WorkerThread on the thread
 * pool. WorkerThread does its one-time checks, waits in CheckRegistration and then calls
 * StartPipeline. StartPipeline applies resource limits, builds the channels and workers, and
 * completes _startupCompleted, which StopAsync waits on before cancelling. After cancellation it
 * removes the limits, handles a pending uninstall and awaits every worker, while static helpers
 * read the tails of log files to report update results and earlier crashes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using MivoRia;
using QuameDor.ApiModels;
using QuameDor.EventLog;
using QuameDor.EventSources;
using static QuameDor.GlobalVariables;

namespace QuameDor
{
    /// <summary>
    /// The constructor demands a SwellWindowsServiceLifetime host lifetime, whose handle and Bus
    /// property the pipeline uses.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ServiceWorker : BackgroundService
    {
        private static readonly string _moduleName = "ServiceWorker";
        /// <summary>
        /// Exit code that ReadUpdateLogs does not take as a final result: a matching line is only
        /// remembered, and the backward scan goes on.
        /// </summary>
        private static readonly int ReportResultError = -6;
        /// <summary>
        /// Set once in the constructor. Its QuameDorHandle is logged and passed to RealtimeWorker,
        /// and StartPipeline assigns its Bus.
        /// </summary>
        private SwellWindowsServiceLifetime _windowsServiceLifetime;
        /// <summary>
        /// Filled by CheckRegistration after its loop ends and passed to ApiWorker. It holds
        /// whatever GetAssetId returns, even when the loop ended by cancellation.
        /// </summary>
        private string _assetId;

        public readonly Configuration configuration;
        public EventLogWriter EventLog;
        private readonly PolicyEventSource _policyEventSource;
        private ManagementEventWatcher _creationWatcher;
        private ManagementEventWatcher _deletionWatcher;
        private readonly EventBus _bus;
        private readonly EventLogIPC _eventLogIPC;
        private readonly ActionsEventSource _actionsEventSource;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Used as the WITHIN interval of both WQL queries, so volume changes are noticed up to
        /// about this many seconds late.
        /// </summary>
        public const int WatcherPollRate = 2; // Seconds
        /// <summary>
        /// The same round-trip format writes and parses the stored time, and RoundtripKind keeps
        /// its UTC kind. A stored value therefore compares exactly with File.GetLastWriteTimeUtc.
        /// </summary>
        private const string LastUpdatedTimeFormat = "o"; // ISO-8601 24h time format

        /// <summary>
        /// Capacities of the bounded channels. When a channel is full, its writers wait, so a slow
        /// stage holds back the stages before it.
        /// </summary>
        private readonly int _realtimeFileQueueSize = 40;
        private readonly int _scanFileQueueSize = 40;
        private readonly int _hashQueueSize = 40;
        /// <summary>
        /// Passed to the events queue worker created in StartPipeline.
        /// </summary>
        private readonly int _delayWriteTimeoutSeconds = 30;
        /// <summary>
        /// Completed by StartPipeline once every worker exists. RunContinuationsAsynchronously
        /// stops StopAsync's continuation from running inline inside TrySetResult on the pipeline's
        /// thread.
        /// </summary>
        private TaskCompletionSource _startupCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public ServiceWorker(
            IHostLifetime hostLifetime,
            PolicyEventSource policyEventSource,
            EventBus bus,
            EventLogIPC eventLogIPC,
            ActionsEventSource actionsEventSource,
            IHttpClientFactory httpClientFactory)
        {
            // The cast gives null for any other lifetime type, and the constructor then throws, so
            // no instance exists without this lifetime.
            _windowsServiceLifetime = hostLifetime as SwellWindowsServiceLifetime;
            if (_windowsServiceLifetime == null)
            {
                string message = $"Expected SwellWindowsServiceLifetime, but got {hostLifetime.GetType()}";
                Log.Logger.Error(message);
                throw new ArgumentException(message);
            }

            //default configuration to registry
            configuration = RegistryConfiguration.Instance;
            // configuration is the RegistryConfiguration.Instance object, so this factory is set
            // on the object that the rest of the class and its workers share.
            configuration.ClientFactory = httpClientFactory;
            EventLog = EventLogWriter.Instance;
            _policyEventSource = policyEventSource;
            _bus = bus;
            _eventLogIPC = eventLogIPC;

            _actionsEventSource = actionsEventSource;

            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Only logs. base.StartAsync launches ExecuteAsync.
        /// </summary>
        public override Task StartAsync(CancellationToken cancellationToken)
        {
            Log.Logger.Debug(_moduleName + ": StartAsync called");
            return base.StartAsync(cancellationToken);
        }

        /// <summary>
        /// Stops volume callbacks first, gives startup up to 30 seconds to finish, then lets the
        /// base class cancel ExecuteAsync's token and wait for it. Every exception is logged and
        /// swallowed, so stopping never throws from here.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                Log.Logger.Debug(_moduleName + ": StopAsync called");
                Log.Logger.Information("Volume monitor service stopping");
                // The watchers may be null if ExecuteAsync never ran or failed before creating
                // them.
                _creationWatcher?.Stop();
                _deletionWatcher?.Stop();

                _creationWatcher?.Dispose();
                _deletionWatcher?.Dispose();

                Task startupCompletedTask = _startupCompleted.Task;
                // Waits up to 30 seconds for StartPipeline to finish startup before base.StopAsync
                // cancels the pipeline; if startup never completes, only an error is logged. While
                // the asset is not registered, registration is retried until cancelled and no
                // pipeline starts, so there is nothing to wait for.
                if (configuration.IsAssetRegistered() && startupCompletedTask !=
                    await Task.WhenAny(
                        startupCompletedTask,
                        Task.Delay(TimeSpan.FromSeconds(30), cancellationToken)))
                {
                    // Cancelling the host's stop token ends the delay early as a cancelled task,
                    // and WhenAny then returns it, so this error is logged in that case too.
                    Log.Logger.Error(_moduleName + ": Timed out waiting for startup to complete");
                }

                // Cancels the token given to ExecuteAsync. That ends StartPipeline's wait loop and
                // signals every worker.
                await base.StopAsync(cancellationToken);
            }
            catch (Exception e)
            {
                Log.Logger.Error(_moduleName + ": StopAsync caught exception: " + e.Message);
            }
        }

        /// <summary>
        /// The service is started either as a Windows Service, or forked by Swell.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Shows the service handle in hex, the same value later given to RealtimeWorker.
            Log.Logger.Information($"{_moduleName}: ExecuteAsync entered - Running as Quamedor with service handle = 0x{_windowsServiceLifetime.QuameDorHandle:x}");
            Log.Logger.Information("Volume monitor service starting");

            // Create WMI event watcher
            try
            {
                // Subscribe to volume creation events
                _creationWatcher = new ManagementEventWatcher(new WqlEventQuery(
                    $"SELECT * FROM __InstanceCreationEvent WITHIN {WatcherPollRate} " +
                    "WHERE TargetInstance ISA 'Win32_Volume'"
                ));
                // Both handlers only rebuild FileNormalize's volume mappings. WMI raises them on
                // its own threads, so they can run at the same time as the pipeline workers.
                _creationWatcher.EventArrived += (s, e) =>
                {
                    Log.Logger.Debug("Volume created");
                    FileNormalize.UpdateVolumeMappings();
                };

                // Subscribe to volume removal events
                _deletionWatcher = new ManagementEventWatcher(new WqlEventQuery(
                    $"SELECT * FROM __InstanceDeletionEvent WITHIN {WatcherPollRate}  " +
                    "WHERE TargetInstance ISA 'Win32_Volume'"
                ));
                _deletionWatcher.EventArrived += (s, e) =>
                {
                    Log.Logger.Debug("Volume removed");
                    FileNormalize.UpdateVolumeMappings();
                };

                // Start watching for volume events
                _creationWatcher.Start();
                _deletionWatcher.Start();
                Log.Logger.Information("Volume monitoring started successfully");
            }
            catch (Exception e)
            {
                // A WMI failure is logged and startup goes on without volume monitoring. A watcher
                // that was created but not started is still stopped and disposed in StopAsync.
                Log.Logger.Error(_moduleName + ": Exception " + e.Message);
            }

            // ExecuteAsync ends only when WorkerThread returns. If the token is already cancelled,
            // Task.Run never starts WorkerThread and this await throws OperationCanceledException.
            await Task.Run(() => WorkerThread(cancellationToken), cancellationToken);

            Log.Logger.Information(_moduleName + ": ExecuteAsync exiting");
        }

        /// <summary>
        /// Calls RegisterAsset repeatedly until the asset is registered or the token is cancelled,
        /// pausing 30 × MILLISECONDS_PER_SECOND after each failure. Cancellation inside
        /// RegisterAsset or the pause ends the loop without an error.
        /// </summary>
        private async Task CheckRegistration(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && !configuration.IsAssetRegistered())
                {
                    Log.Logger.Information(_moduleName + ": Asset is not registered");
                    bool result = await configuration.RegisterAsset(cancellationToken);
                    if (!result)
                    {
                        Log.Logger.Warning(_moduleName + ": Asset registration failed, waiting");
                        await Task.Delay(30 * MILLISECONDS_PER_SECOND, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when shutting down
            }

            // Reached both after registration succeeds and after cancellation, so the value may
            // belong to an unregistered asset.
            _assetId = configuration.GetAssetId();

            // Now that we have an asset id, remove credentials as they may be different
            // than the new asset
            if (_assetId != null)
            {
                configuration.PurgeRegistrationParams();
            }
        }

        /// <summary>
        /// Copies the version parts, OS description and DNS host name from the built metadata into
        /// a HostInfo and queues it. Any failure is only logged.
        /// </summary>
        private void CaptureHostInformation()
        {
            try
            {
                AssetMetadata metadata = AssetMetadataApi.GetInstance(configuration).BuildMetadata();

                HostInfo hostInfo = new HostInfo
                {
                    ForwarderVersion = new ForwarderVersion
                    {
                        Major = metadata.ForwarderVersion.Major,
                        Minor = metadata.ForwarderVersion.Minor,
                        Patch = metadata.ForwarderVersion.Patch,
                    },
                    FreeformOS = metadata.WindowsDescription,
                    HostName = metadata.DnsHostname
                };

                ForwarderEventsQueue.GetInstance().AddHostInfo(hostInfo);
            }
            catch (Exception e)
            {
                Log.Logger.Error($"CaptureHostInformation caught exception: {e.Message}");
            }
        }

        /// <summary>
        /// Installs the counters, then reloads stored values only when the events queue returns a
        /// saved set. Two internal entries are added first, so the start time and revision are
        /// loaded along with them.
        /// </summary>
        private void SetupPerformanceCounters()
        {
            PerformanceCounterInstaller.Install();

            if (ForwarderEventsQueue.GetInstance().GetTelemetryPerformanceCounters(out DateTime startUpTime, out TelemetryInterval interval, out ulong revision, out Dictionary<string, ulong> counters))
            {
                // The start time is stored as its tick count so it fits the ulong values of the
                // counter dictionary.
                counters[PerformanceCounters.CounterType.InternalTelemetryStartTime.ToString()] = (ulong)startUpTime.Ticks;
                counters[PerformanceCounters.CounterType.InternalCountersRevision.ToString()] = revision;

                Log.Logger.Information($"Loading counters with start time {startUpTime}, revision {revision}");
                if (!PerformanceCounters.LoadCounters(counters, interval.Seconds))
                {
                    Log.Logger.Error("Could not load counters.");
                }
            }
        }

        /// <summary>
        /// A cpuLimit above zero is logged as a cap and any other value as removal. Logging happens
        /// only when RateController reports firstLimit. Failures become rate-control alerts
        /// carrying the Win32 error code, or 0 for other exceptions, so this method does not throw.
        /// </summary>
        public static void SetCPULimit(int cpuLimit)
        {
            try
            {
                RateController.LimitProcessCpuUsage(cpuLimit, out bool firstLimit);
                if (firstLimit)
                {
                    if (cpuLimit > 0)
                        Log.Logger.Information($"CPU rate is capped at {cpuLimit}%");
                    else
                        Log.Logger.Information($"CPU rate limit has been removed");
                }
            }
            catch (Win32Exception e)
            {
                string message = $"Failed to limit CPU rate: {e.Message}";
                ForwarderEventsQueue.GetInstance()
                    .AddAlertRateControlFailed(message, (uint)e.NativeErrorCode);
            }
            catch (Exception e)
            {
                string message = $"Failed to limit CPU rate: {e.Message}";
                ForwarderEventsQueue.GetInstance()
                    .AddAlertRateControlFailed(message, 0);
            }
        }

        /// <summary>
        /// Same pattern as SetCPULimit. Passing zero for both values is logged as removing the
        /// limit, and any nonzero value as a cap.
        /// </summary>
        public static void LimitProcessDiskIoUsage(int maxIOPS, int maxBandwidthMBps)
        {
            try
            {
                RateController.LimitProcessDiskIoUsage(maxIOPS, maxBandwidthMBps, out bool firstLimit);
                if (firstLimit)
                {
                    if (maxIOPS != 0 || maxBandwidthMBps != 0)
                        Log.Logger.Information($"DiskIo rate is capped at {maxIOPS} ops and {maxBandwidthMBps} MB per second");
                    else
                        Log.Logger.Information($"DiskIo rate limit has been removed");
                }
            }
            catch (Win32Exception e)
            {
                string message = $"Failed to limit DiskIo rate: {e.Message}";
                ForwarderEventsQueue.GetInstance()
                    .AddAlertRateControlFailed(message, (uint)e.NativeErrorCode);
            }
            catch (Exception e)
            {
                string message = $"Failed to limit DiskIo rate: {e.Message}";
                ForwarderEventsQueue.GetInstance()
                    .AddAlertRateControlFailed(message, 0);
            }
        }

        /// <summary>
        /// Limits network bandwidth usage by the service.
        /// </summary>
        /// <param name="maxKiloBytesPerSecond">The maximum kilobytes per second the service is allowed to use.</param>
        public static void LimitNetworkBandwidth(uint maxKiloBytesPerSecond)
        {
            // Same pattern as SetCPULimit; zero is logged as removing the limit.
            try
            {
                RateController.LimitNetworkBandwidth(maxKiloBytesPerSecond, out bool firstLimit);
                if (firstLimit)
                {
                    if (maxKiloBytesPerSecond > 0)
                        Log.Logger.Information($"Network rate limiting is capped at {maxKiloBytesPerSecond} KB per second");
                    else
                        Log.Logger.Information($"Network rate limiting has been removed");
                }
            }
            catch (Win32Exception e)
            {
                string message = $"Failed to limit network rate: {e.Message}";
                ForwarderEventsQueue.GetInstance()
                    .AddAlertRateControlFailed(message, (uint)e.NativeErrorCode);
            }
            catch (Exception e)
            {
                string message = $"Failed to limit network rate: {e.Message}";
                ForwarderEventsQueue.GetInstance()
                    .AddAlertRateControlFailed(message, 0);
            }
        }

        /// <summary>
        /// Starts the pipeline of worker threads.
        /// </summary>
        /// <param name="taskSysWorker">Awaitable object for a SysMon worker thread.</param>
        /// <param name="cancellationToken">Token used for thread cancellation.</param>
        private async Task StartPipeline(Task<SysMonWorker> taskSysWorker, CancellationToken cancellationToken)
        {
            // Create performance counters for process
            SetupPerformanceCounters();
            // Counts every pipeline start. It runs after SetupPerformanceCounters has installed
            // and loaded the counters.
            PerformanceCounters.Increment(PerformanceCounters.CounterType.ForwarderRestarts);

            Log.Logger.Information($"{_moduleName}: setting CpuLimit to {configuration.GetCPULimit()}");
            SetCPULimit(configuration.GetCPULimit());        // Set CPU limit

            Log.Logger.Information($"{_moduleName}: setting NetLimit to {configuration.GetNetLimit()}");
            LimitNetworkBandwidth(configuration.GetNetLimit()); // Set network bandwidth limit

            RegistryConfiguration.Instance.GetDiskIoLimit(out int iopsLimit, out int mbpsLimit);
            LimitProcessDiskIoUsage(iopsLimit, mbpsLimit); // Set disk I/O limit
            Log.Logger.Information($"{_moduleName}: setting DiskIoLimit to IOPS: {iopsLimit}, MBPS: {mbpsLimit}");

            // IoPriorityHint and the settings below are static on SwellFileStreamFactory, so they
            // apply to every stream the workers open afterwards.
            SwellFileStreamFactory.IoPriorityHint = configuration.GetDesiredIoPriorityHint();
            Log.Logger.Information($"{_moduleName}: setting IoPriorityHint to {SwellFileStreamFactory.IoPriorityHint}");

            Log.Logger.Information($"{_moduleName}: IsDriverAllowedToRun: {DriverConnection.GetInstance().IsDriverAllowedToRun()}");
            // When no oplock preference is configured, the configured value stays null. The log
            // then shows "<null>" next to the effective PreferOplocks.
            SwellFileStreamFactory.PreferOplocksConfigured = configuration.GetPreferOplocks(out bool preferOplocks) ? preferOplocks : null;
            Log.Logger.Information($"{_moduleName}: setting PreferOplocksConfigured to {SwellFileStreamFactory.PreferOplocksConfigured?.ToString() ?? "<null>"}, PreferOplocks: {SwellFileStreamFactory.PreferOplocks}");

            SwellFileStreamFactory.PreserveLastAccessTime = configuration.GetPreserveLastAccessTime();
            Log.Logger.Information($"{_moduleName}: setting PreserveLastAccessTime to {SwellFileStreamFactory.PreserveLastAccessTime}");

            CaptureHostInformation();

            // Get effective use or default process priority class
            System.Diagnostics.ProcessPriorityClass desiredProcessPriorityClass = configuration.GetDesiredProcessPriorityClass();
            Log.Logger.Information($"{_moduleName}: setting ProcessPriority to {desiredProcessPriorityClass}");


            // Set priority class
            if (desiredProcessPriorityClass != System.Diagnostics.ProcessPriorityClass.Normal)
            {
                Log.Logger.Information($"Setting process priority class to {desiredProcessPriorityClass}");
                try
                {
                    System.Diagnostics.Process.GetCurrentProcess().PriorityClass = desiredProcessPriorityClass;
                }
                catch (Exception e)
                {
                    Log.Logger.Warning($"Error setting priority class to {desiredProcessPriorityClass}. {e.Message}");
                }
            }

            // A reason still stored at startup is logged as an error, with UninstallPending
            // reported as a failed uninstall, and then cleared. The check after shutdown therefore
            // sees only a reason set during this run.
            Configuration.ShutdownReason shutdownReason = RegistryConfiguration.Instance.GetShutdownReason();

            if (shutdownReason != Configuration.ShutdownReason.None)
            {
                switch (shutdownReason)
                {
                    case Configuration.ShutdownReason.UninstallPending:
                        Log.Logger.Error(_moduleName + ": Uninstall failed");
                        break;
                    default:
                        Log.Logger.Error($"{_moduleName}: Unknown shutdown reason {shutdownReason}");
                        break;
                }
                RegistryConfiguration.Instance.ResetShutdownReason();
            }

            // FullMode Wait gives backpressure instead of dropping files.
            // AllowSynchronousContinuations false keeps a reader's continuation from running on
            // the writing thread.
            BoundedChannelOptions channelOptions = new (_scanFileQueueSize)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                // Each file channel has two writers: ScanWorker and the realtime HashWorker's
                // requeue, RealtimeWorker and ETWWorker.
                SingleWriter = false,
                AllowSynchronousContinuations = false,
            };

            // The options object is reused. Capacity is changed only after the scan channel is
            // created, so each channel gets its own size.
            Channel<FileElement> scanFileChannel = Channel.CreateBounded<FileElement>(channelOptions);
            channelOptions.Capacity = _realtimeFileQueueSize;
            Channel<FileElement> realtimeFileChannel = Channel.CreateBounded<FileElement>(channelOptions);

            // Both HashWorkers write to this channel and only ApiWorker reads it, hence
            // SingleWriter false.
            BoundedChannelOptions hashChannelOptions = new(_hashQueueSize)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
            };
            Channel<HashElement> hashFileChannel = Channel.CreateBounded<HashElement>(hashChannelOptions);

            // Data flow: ScanWorker fills the scan channel, which one HashWorker reads.
            // RealtimeWorker and ETWWorker fill the realtime channel, whose HashWorker can requeue
            // into the scan channel. Both HashWorkers feed the hash channel that ApiWorker reads.
            Log.Logger.Debug(_moduleName + ": Creating pipeline workers");

            // Runs before any worker is created, so file path normalization is ready when the
            // first files arrive.
            FileNormalize.Init(); // Initialize test file path for File\Device mapping

            // Both event sources get the pipeline's token, so host cancellation stops them with
            // the workers.
            _policyEventSource.Token = cancellationToken;
            _actionsEventSource.Token = cancellationToken;

            // Create pipeline worker threads
            List<Task> taskList = new List<Task>
            {
                taskSysWorker,
                ScanWorker.CreateWorker(scanFileChannel.Writer, cancellationToken, configuration),
                RealtimeWorker.CreateWorker(realtimeFileChannel.Writer, _windowsServiceLifetime.QuameDorHandle, cancellationToken),
                HashWorker.CreateWorker(scanFileChannel.Reader, null, hashFileChannel.Writer, cancellationToken),
                HashWorker.CreateWorker(realtimeFileChannel.Reader, scanFileChannel.Writer, hashFileChannel.Writer, cancellationToken),
                ApiWorker.CreateWorker(hashFileChannel.Reader, _assetId, cancellationToken, configuration, _httpClientFactory),
                ActionWorker.CreateWorker(_bus, configuration, cancellationToken),
                HeartbeatWorker.CreateWorker(_bus, configuration, cancellationToken),
                ETWWorker.CreateWorker(realtimeFileChannel.Writer, cancellationToken, configuration),
                ForwarderEventsQueue.GetInstance().CreateWorker(cancellationToken, _delayWriteTimeoutSeconds),
                _bus.Run(cancellationToken),
            };

            // The bus is handed to the lifetime and its consumers are initialized only after
            // _bus.Run is already in the task list.
            _windowsServiceLifetime.Bus = _bus;
            _bus.InitializeConsumers(configuration, cancellationToken);

            // TrySetResult does not throw if the source is already complete. This is the point
            // StopAsync waits for.
            _startupCompleted.TrySetResult();

            // Wait for cancellation request, or until a worker thread faults
            {
                // Waits for the first worker to finish or for cancellation. The infinite delay
                // completes only when the token is cancelled.
                Task[] workers = taskList.ToArray();
                Task cancellationTask = Task.Delay(Timeout.Infinite, cancellationToken);
                Task task = await Task.WhenAny(Task.Run(() => Task.WhenAny(workers)), cancellationTask);
                // A worker that ends normally does not stop the service. The loop below then
                // checks every 10 × MILLISECONDS_PER_SECOND, starting at once, until the token's
                // wait handle signals cancellation.
                if (task != cancellationTask)
                {
                    do
                    {
                        foreach (Task worker in workers)
                        {
                            // Only a fault seen before cancellation ends the process. Faults
                            // during shutdown are left for the awaits below.
                            if (worker.IsFaulted && worker.Exception is not null && !cancellationToken.IsCancellationRequested)
                            {
                                Log.Logger.Error(_moduleName + ": exiting due to error: " + worker.Exception.ToString());
                                // Environment.Exit ends the whole process at once, so none of the
                                // shutdown steps below run in this case.
                                Environment.Exit(1);
                            }
                        }
                    } while (!await Task.Run(() => cancellationToken.WaitHandle.WaitOne(10 * MILLISECONDS_PER_SECOND)));
                }
            }

            // Each limit is reset only if RateController says it was configured, before the
            // workers are awaited.
            if (RateController.IsCPULimitConfigured)
            {
                SetCPULimit(0);
            }

            if (RateController.IsDiskLimitConfigured)
            {
                LimitProcessDiskIoUsage(0, 0);
            }

            if (RateController.IsNetLimitConfigured)
            {
                LimitNetworkBandwidth(0);
            }

            // Because the startup reason was cleared, UninstallPending here means it was set while
            // the pipeline ran.
            if (Configuration.ShutdownReason.UninstallPending == RegistryConfiguration.Instance.GetShutdownReason())
            {
                Log.Information(_moduleName + ": Uninstall detected");

                await OnUninstall();
            }

            try
            {
                System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                // Only Idle and BelowNormal are raised back to Normal. Higher classes set from
                // configuration are left as they are.
                if (currentProcess.PriorityClass == System.Diagnostics.ProcessPriorityClass.Idle ||
                    currentProcess.PriorityClass == System.Diagnostics.ProcessPriorityClass.BelowNormal)
                {
                    Log.Logger.Information($"{_moduleName}: Resetting process priority class to normal");
                    currentProcess.PriorityClass = System.Diagnostics.ProcessPriorityClass.Normal;
                }
            }
            catch (Exception e)
            {
                Log.Logger.Warning($"Error resetting priority class. {e.Message}");
            }

            Log.Logger.Information(_moduleName + ": Waiting for all pipeline workers to terminate");

            // Wait for pipeline worker threads to die
            foreach (Task task in taskList)
            {
                try
                {
                    // Workers are awaited one by one in list order. A faulted or cancelled worker
                    // is logged as a warning, so the rest are still awaited before
                    // RateController.Close.
                    await task;
                }
                catch (Exception e)
                {
                    Log.Logger.Warning($"Exception while waiting for a worker to terminate: {e.Message}. Stack trace:  {e.StackTrace}");
                }
            }
            RateController.Close();

            Log.Logger.Information(_moduleName + ": All pipeline workers terminated");
        }

        /// <summary>
        /// On DELETE of asset, the service is not reregistered and remains in stopped state.
        /// Watchdog will restart the service after EXEs have been deleted.
        /// </summary>
        private async Task OnUninstall()
        {
            // Queues the audit and records the time before the network call, so both happen even
            // if SendMetadata times out or fails.
            int timeoutIntervalSec = 5;
            // Perform cloud API calls
            try
            {
                // Audit the uninstall
                ForwarderEventsQueue.GetInstance().AddAuditLogForwarderUninstalled();

                // Record current time as last successful connect
                RegistryConfiguration.Instance.SetUninstallTime(DateTime.UtcNow.ToBinary());

                // The token source cancels itself after timeoutIntervalSec seconds. That
                // cancellation is the OperationCanceledException caught below.
                using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutIntervalSec));
                await RegistryConfiguration.Instance.SendMetadata(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Logger.Error($"{_moduleName}: SendMetadata did not complete within {timeoutIntervalSec} seconds");
            }
            catch (Exception e)
            {
                Log.Logger.Error(_moduleName + ": OnUninstall caught exception: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false with DateTime.MinValue when nothing is stored or the text is not in
        /// round-trip format.
        /// </summary>
        private static bool LoadProductLastUpdatedTime(Configuration configuration, out DateTime updatedDateTime)
        {
            string updatedDate = configuration.GetLastUpdateTime();
            if (!string.IsNullOrEmpty(updatedDate) && DateTime.TryParseExact(updatedDate, LastUpdatedTimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out updatedDateTime))
            {
                return true;
            }
            updatedDateTime = DateTime.MinValue;
            return false;
        }

        private static void SaveProductLastUpdatedTime(Configuration configuration, DateTime updatedDateTime)
        {
            string strUpdatedDate = updatedDateTime.ToString(LastUpdatedTimeFormat, CultureInfo.InvariantCulture);
            configuration.SetLastUpdateTime(strUpdatedDate);
        }

        /// <summary>
        /// Reports an update when the log file exists and is newer than the stored time, or when no
        /// valid time is stored. If the stored time equals the file's write time, it returns false,
        /// so each write of the log is handled once. updatedDateTime holds the write time even when
        /// false is returned for an old file.
        /// </summary>
        private static bool IsProductUpdated(Configuration configuration, string SwellUpdateLog, out DateTime updatedDateTime)
        {
            if (!File.Exists(SwellUpdateLog))
            {
                updatedDateTime = DateTime.MinValue;
                return false;
            }

            updatedDateTime = File.GetLastWriteTimeUtc(SwellUpdateLog);
            if (LoadProductLastUpdatedTime(configuration, out DateTime previousUpdatedDateTime) &&
                updatedDateTime <= previousUpdatedDateTime)
            {
                return false;
            }

            return true;
        }

        // Only the last 4096 bytes of the update log are read to find the result line.
        public static void ReadUpdateLogs(string SwellUpdateLog, out bool succeeded, out string logMessage, out string actionId)
        {
            byte[] buffer = new byte[4096];

            StringBuilder builder = new StringBuilder();

            string logMessageIndicatingReportResultError = string.Empty;

            actionId = string.Empty;
            // FileShare.ReadWrite | Delete lets the updater keep writing to or delete the log
            // while it is read.
            using (FileStream fs = new FileStream(SwellUpdateLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Reads only the tail. For a 10000-byte file, remaining becomes 5904, the stream
                // seeks there and reads 4096 bytes. For a 100-byte file it seeks to 0 and reads
                // 100. An empty file leaves only the index -1 pass, with nothing to match.
                long remaining = fs.Length;
                int bytesToRead = (int)Math.Min(4096, remaining);
                remaining -= bytesToRead;
                fs.Seek(remaining, SeekOrigin.Begin);
                fs.Read(buffer, 0, bytesToRead);
                for (int i = bytesToRead - 1; i >= -1; i--)
                {
                    // Bytes are cast straight to char, so only single-byte text is read correctly;
                    // the scan walks backwards, so the newest matching line wins. Index -1 stands
                    // for a line break before the buffer, so its first line is evaluated too.
                    char ch = i < 0 ? '\n' : (char)buffer[i];
                    if (ch == '\n' || ch == '\r')
                    {
                        // Lines of 30 characters or fewer are skipped. With "\r\n" endings the
                        // second break sees an empty builder and does nothing.
                        if (builder.Length > 30)
                        {
                            string line = builder.ToString();
                            // An installer line decides the result at once: exit code 0 is success
                            // and any other code is failure. actionId keeps any value taken from a
                            // newer updater line.
                            Match match = Regex.Match(line, @"Installer process exited with code (-?\d+)");
                            if (match.Success)
                            {
                                // A number too large for int makes int.Parse throw.
                                // DetectAndAuditProductUpdate catches that and logs it.
                                int exitCode = int.Parse(match.Groups[1].Value);
                                succeeded = (exitCode == 0);
                                logMessage = line;
                                return;
                            }
                            // The actionid part is optional. Without it actionId becomes empty,
                            // and it is set even for a ReportResultError line, which an older
                            // matching line may later replace.
                            match = Regex.Match(line, @"SwellUpdate exiting with return code (-?\d+)(?:.*?actionid:\s*(?<actionId>\S+))?");
                            if (match.Success)
                            {
                                int exitCode = int.Parse(match.Groups[1].Value);
                                actionId = match.Groups["actionId"].Success ? match.Groups["actionId"].Value : string.Empty;
                                if (ReportResultError == exitCode)
                                {
                                    // Pave the way to capture the log whenever ReportResultError shows up
                                    logMessageIndicatingReportResultError = line;
                                    // Going on with the backward scan reaches lines written before
                                    // this one.
                                    Log.Logger.Warning($"{_moduleName}: Detected log entry showing the updater was unable to publish the action result");
                                    // Fall through to keep looking for a more recent log entry
                                }
                                else
                                {
                                    succeeded = (exitCode == 0);
                                    logMessage = line;
                                    return;
                                }
                            }
                        }


                        builder.Clear();
                    }
                    else
                    {
                        // The scan runs backwards, so inserting at position 0 rebuilds each line
                        // in its normal order.
                        builder.Insert(0, ch);
                    }
                }
            }

            // Handle other kind of error gracefully. Return false to trigger
            // the state file deletion so a subsequent agent would be able to
            // launch the updater process.
            succeeded = false;
            // With no decisive line, logMessage is the oldest ReportResultError line in the
            // buffer, since each later match in the backward scan overwrites it, or null if there
            // was none.
            logMessage = string.IsNullOrEmpty(logMessageIndicatingReportResultError) ? null : logMessageIndicatingReportResultError;
        }

        // exiting due to error: System.NullReferenceException: Object reference not set to an instance of an object.
        private bool FindCriticalErrorInServiceLog(string ServiceLog, out string errorTime, out string exceptionMessage)
        {
            errorTime = null;
            exceptionMessage = null;

            if (string.IsNullOrEmpty(ServiceLog))
            {
                return false;
            }
            byte[] buffer = new byte[4096];

            StringBuilder builder = new StringBuilder();

            using FileStream fs = new FileStream(ServiceLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long remaining = fs.Length;
            int bytesToRead = (int)Math.Min(4096, remaining);
            remaining -= bytesToRead;
            fs.Seek(remaining, SeekOrigin.Begin);
            fs.Read(buffer, 0, bytesToRead);
            for (int i = bytesToRead - 1; i >= 0; i--)
            {
                char ch = (char)buffer[i];
                if (ch == '\n' || ch == '\r')
                {
                    if (builder.Length > 30)
                    {
                        string line = builder.ToString();
                        // 2022-02-16 07:18:00.888 (2406)] - PolicyEventSource: 'PolicyEventSource': exiting due to error: System.NullReferenceException: Object reference not set to an instance of an object.
                        string searchString = @"\[(?<DateTime>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3})\s*\(\d+\)\] - .*?: exiting due to error: (?<Message>[^\r\n]+)";
                        Match match = Regex.Match(line, searchString);
                        if (match.Success)
                        {
                            errorTime = match.Groups["DateTime"].Value;
                            exceptionMessage = match.Groups["Message"].Value;
                            return true;
                        }
                    }
                    builder.Clear();
                }
                else
                {
                    builder.Insert(0, ch);
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the updater log path inside the log folder and delegates. The private overload
        /// is also what WorkerThread's timer calls.
        /// </summary>
        public static void DetectAndAuditProductUpdate(Configuration configuration)
        {
            string logPath = MivoRia.SwellCommon.GetLogPath();
            string SwellUpdateLog = Path.Combine(logPath, "swellupdate.log");
            DetectAndAuditProductUpdate(configuration, SwellUpdateLog);
        }
        /// <summary>
        /// Sends at most one report per newer write of the update log: a completion audit on
        /// success, otherwise a failure alert. Every exception is logged and not rethrown.
        /// </summary>
        private static void DetectAndAuditProductUpdate(Configuration configuration, string SwellUpdateLog)
        {
            try
            {
                if (IsProductUpdated(configuration, SwellUpdateLog, out DateTime updatedDateTime))
                {
                    ReadUpdateLogs(SwellUpdateLog, out bool succeeded, out string logMessage, out string actionId);

                    // For successful product update, actionId and logMessage reflect the last successful update, not the latest update
                    if (succeeded)
                    {
                        // The version is expected to be in the form "major.minor.patch...";
                        // only the leading digits of the patch part count, so "0b80" or
                        // "3-beta+5" give 0 or 3. A part without them makes uint.Parse throw,
                        // and the catch below then skips both the audit and the timestamp save.
                        string[] parts = configuration.GetSwellVersion().Split(".");
                        // A version with fewer than three dot-separated parts is reported as
                        // 0.0.0.
                        if (parts.Length < 3) // version is formatted as "0.0.0b80"
                            parts = new string[] { "0", "0", "0" };
                        PerformanceCounters.Increment(PerformanceCounters.CounterType.UpdatesCompleted);
                        ForwarderEventsQueue.GetInstance().AddAuditLogUpdateCompleted(uint.Parse(parts[0]), uint.Parse(parts[1]), uint.Parse(Regex.Match(parts[2], @"^\d+").Value), logMessage, actionId);
                    }
                    else
                    {
                        PerformanceCounters.Increment(PerformanceCounters.CounterType.UpdatesFailed);
                        ForwarderEventsQueue.GetInstance().AddAlertUpdateFailed(logMessage, actionId);
                    }

                    // Saved after either outcome. An exception anywhere before this point,
                    // including in ReadUpdateLogs, skips the save, so the same log write is
                    // examined again on the next call.
                    SaveProductLastUpdatedTime(configuration, updatedDateTime);
                }
            }
            catch (Exception e)
            {
                Log.Logger.Error($"DetectAndAuditProductUpdate caught exception: {e.Message}");
            }
        }
        /// <summary>
        /// Checks the current service log and then the previous one, alerting once for each
        /// distinct error timestamp. A restart that finds the same timestamp as the stored one
        /// raises no new alert. If opening the current file throws, the exception leaves the
        /// condition and the previous file is not checked.
        /// </summary>
        private void DetectAndAlertRestartDueCriticalError()
        {
            try
            {
                if (FindCriticalErrorInServiceLog(SwellFileLifecycleHook.GetInstance().CurrentFilePath, out string errorTime, out string exceptionMessage) ||
                    FindCriticalErrorInServiceLog(SwellFileLifecycleHook.GetInstance().PreviousFilePath, out errorTime, out exceptionMessage))
                {
                    string previousErrorTime = configuration.GetLastCriticalErrorTime();
                    if (string.IsNullOrEmpty(previousErrorTime) || previousErrorTime != errorTime)
                    {
                        PerformanceCounters.Increment(PerformanceCounters.CounterType.ForwarderRestartsDueCriticalError);
                        ForwarderEventsQueue.GetInstance().AddAlertRestartDueCriticalError(exceptionMessage);
                        configuration.SetLastCriticalErrorTime(errorTime);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Logger.Error($"DetectAndAlertRestartDueCriticalError caught exception: {e.Message}");
            }
        }

        /// <summary>
        /// A directory whose access rules are already protected from inheritance is treated as done
        /// and left alone. Otherwise inheritance is broken without copying the inherited rules, and
        /// the current user's explicit rules are removed. SYSTEM and Administrators then get full
        /// control that passes to subfolders and files. Failures are logged at Information level
        /// only.
        /// </summary>
        private void CheckAndFixDataFolderPermissions()
        {
            try
            {
                var directoryInfo = new DirectoryInfo(SwellCommon.AppDataBasePath);
                if (!directoryInfo.Exists)
                {
                    Directory.CreateDirectory(SwellCommon.AppDataBasePath);
                }

                var security = directoryInfo.GetAccessControl();
                // AreAccessRulesProtected is true once inheritance has been broken, which this
                // method itself does. That makes the early return the marker for a directory that
                // was already fixed.
                bool hasDataPermissions = security.AreAccessRulesProtected;

                if (hasDataPermissions) return;

                // Break inheritance
                security.SetAccessRuleProtection(true, false);

                // Remove the rules of the current user
                security.PurgeAccessRules(System.Security.Principal.WindowsIdentity.GetCurrent().User);

                // Add FullControl for SYSTEM
                security.AddAccessRule(new FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                // Add FullControl for Administrators
                security.AddAccessRule(new FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                directoryInfo.SetAccessControl(security);
            }
            catch (Exception e)
            {
                Log.Logger.Information($"{_moduleName}: Unable to update permissions: {e.Message}");
            }
        }
        /// <summary>
        /// Order: banner and IDs, driver token, folder permissions, an early SysMon start, proxy
        /// setup and test, the deferred update check, the crash check, registration, and only then
        /// the pipeline. The proxy is configured and tested before registration makes its first
        /// cloud call.
        /// </summary>
        private async Task WorkerThread(CancellationToken cancellationToken)
        {
            SwellCommon.LogStartupBanner();
            // Logged at Fatal, the highest Serilog level, so these IDs pass any configured minimum
            // level.
            Log.Logger.Fatal($"Environment ID: '{configuration.GetEnvId()}', Asset ID: '{configuration.GetAssetId()}'");
            // The driver connection gets the same token that ends the pipeline.
            DriverConnection.GetInstance().CancellationToken = cancellationToken;

            CheckAndFixDataFolderPermissions();

            // Kick off the sysmon pipe asynchronously so the data pipe can get going right away
            Task<SysMonWorker> taskSysWorker = SysMonWorker.CreateWorker(cancellationToken);

            // Set proxy (if configured) before we check registration
            if (configuration.GetStringValue(Configuration._proxyName, out string proxyName))
                MivoRia.ProxyConfiguration.ConfigureProxy(proxyName);

            // Test the proxy configuration before any cloud API calls are made.
            await MivoRia.ProxyConfiguration.TestProxyConfiguration(configuration.Client);

            Timer updateLogTimer = null;
            string logPath = MivoRia.SwellCommon.GetLogPath();
            string SwellUpdateLog = Path.Combine(logPath, "swellupdate.log");
            if (File.Exists(SwellUpdateLog))
            {
                // A one-shot timer: due in 30 × MILLISECONDS_PER_SECOND with an infinite period,
                // then the callback disposes itself. It is created only if the update log already
                // exists at startup, and the audit it runs catches its own exceptions.
                updateLogTimer = new Timer((state) =>
                {
                    DetectAndAuditProductUpdate(configuration, SwellUpdateLog);
                    updateLogTimer.Dispose();
                    updateLogTimer = null;
                }, null, 30 * MILLISECONDS_PER_SECOND, Timeout.Infinite);
            }
            // Runs before registration, so a crash from the previous run is queued even while
            // registration keeps retrying.
            DetectAndAlertRestartDueCriticalError();

            await CheckRegistration(cancellationToken);

            // Start worker threads and wait for them to finish
            try
            {
                // Cancellation during registration skips the pipeline entirely. StopAsync also
                // skips its startup wait in that case while the asset is unregistered.
                if (!cancellationToken.IsCancellationRequested)
                {
                    await StartPipeline(taskSysWorker, cancellationToken);
                }
            }
            catch (OperationCanceledException e)
            {
                // Cancellation is logged as information. Any other exception is logged and
                // rethrown, which faults the ExecuteAsync task.
                Log.Information(_moduleName + ": Worker Cancelled: " + e.Message);
            }
            catch (Exception e)
            {
                Log.Logger.Error($"{_moduleName}: Unhandled exception: {e}");
                throw;
            }
            finally
            {
                // The variable is read once, as a callback that is already running may set it to
                // null; disabling and disposing a timer that the callback has disposed does
                // nothing.
                Timer timer = updateLogTimer;
                if (timer != null)
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    timer.Dispose();
                }
                Log.Logger.Information(_moduleName + ": Exiting");
            }
        }
    }
}
