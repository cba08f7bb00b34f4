/*
 * Runs an ETW kernel trace session when policy allows ETW and does not allow the kernel driver. A
 * background loop waits for the policy to be consumed and for a state change signal, then
 * processes the session on a pool thread until the session is stopped. ReevaluateETWState decides
 * whether to start or stop and signals the loop through _stateChanged under _lock. Image-load
 * callbacks normalize the loaded file's name, filter it through FileSelection and the realtime
 * name cache, write accepted names to the file channel, and record an ImageLoadEvent for each.
 */
using System;
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Serilog;
using MivoRia;
using QuameDor.ApiModels;
using QuameDor.EventLog;
using System.Threading.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;

namespace QuameDor
{
    [SupportedOSPlatform("windows")]
    public partial class ETWWorker
    {
        /// <summary>
        /// Channel that receives the FileElements for image loads accepted in OnImageLoad.
        /// </summary>
        private readonly ChannelWriter<FileElement> _fileQ;
        private readonly CancellationToken _cancellationToken;
        private readonly String _moduleName = "ETWWorker";
        private readonly String _callbackName = "ETWEvent";
        private readonly Configuration _configuration;

        /// <summary>
        /// Auto-reset, so each Set wakes one wait in the Worker loop. A signal made while the loop
        /// is busy stays set for its next wait.
        /// </summary>
        AutoResetEvent _stateChanged = new AutoResetEvent(false);
        private TraceEventSession _session = null;
        private string _sessionName = null;
        /// <summary>
        /// Fetched each time the loop starts processing and used by the cache check in OnImageLoad.
        /// </summary>
        private RealtimeWorker _realtimeWorker = null;

        /// <summary>
        /// Starts true, so no session runs before ReevaluateETWState first asks for a start.
        /// </summary>
        private bool _stopped = true;
        private Object _lock = new object();

        /// <summary>
        /// Set by the constructor and cleared by the finalizer. GetInstance reads it without a
        /// lock.
        /// </summary>
        private static ETWWorker _instance = null;

        public static bool GetInstance(out ETWWorker worker)
        {
            worker = _instance;
            return _instance != null;
        }

        private ETWWorker(ChannelWriter<FileElement> fileQ, CancellationToken cancellationToken, Configuration configuration)
        {
            _fileQ = fileQ;
            _cancellationToken = cancellationToken;
            _configuration = configuration;
            _instance = this;
            // A new GUID per worker gives each instance its own trace session name.
            _sessionName = $"Alrelio-Forwarder-ETWWorker-{Guid.NewGuid():D}";
        }

        ~ETWWorker()
        {
            _instance = null;
        }

        /// <summary>
        /// Task.Run unwraps the loop's task, so the Task returned completes when the loop ends and
        /// faults with it, as for the other workers whose tasks ServiceWorker watches.
        /// </summary>
        private async Task<ETWWorker> Init()
        {
            await Task.Run(() => this.Worker(), _cancellationToken);
            return this;
        }

        /// <summary>
        /// Creating the worker registers it as the instance that GetInstance returns, before the
        /// loop has started.
        /// </summary>
        public static Task<ETWWorker> CreateWorker(ChannelWriter<FileElement> fileQ, CancellationToken cancellationToken, Configuration configuration)
        {
            var worker = new ETWWorker(fileQ, cancellationToken, configuration);

            return worker.Init();
        }

        /// <summary>
        /// ETW runs only when it is allowed and the driver is not. Example: with both ETW and the
        /// driver allowed, enableETW is false and any running session is stopped; with ETW allowed
        /// and the driver not allowed, the session starts. Returns the result of the start or stop
        /// step.
        /// </summary>
        public bool ReevaluateETWState()
        {
            bool success = false;
            bool etwAllowedToRun = IsETWAllowedToRun();
            // We don't start ETW processing until the driver is down
            bool driverAllowedToRun = DriverConnection.GetInstance().IsDriverAllowedToRun();

            bool enableETW = etwAllowedToRun && !driverAllowedToRun;

            Log.Logger.Debug($"{_moduleName}: Evaluating ETW state - start[{enableETW}] ETWAllowed[{etwAllowedToRun}] DriverAllowed[{driverAllowedToRun}]");

            if (enableETW)
            {
                success = this.StartETWProcessingIf();
            }
            else
            {
                success = this.StopETWProcessingIf();
            }

            return success;
        }

        /// <summary>
        /// Applies the same non-blocking policy-consumed gate as the driver, then requires realtime
        /// scan to be enabled. An override is looked up in the asset policy and then in the
        /// configuration, and only the EtwEventsDisable value turns ETW off.
        /// </summary>
        private bool IsETWAllowedToRun()
        {
            if (!FileSelection.PolicyConsumedEvent.WaitOne(0))
            {
                return false;
            }

            var aPolicy = _configuration.AssetPolicy;
            if (!aPolicy.RealtimeScanEnabled)
            {
                return false;
            }

            int etwOverride;
            if (!aPolicy.GetOverride(ForwarderOverrideType.ETWOverrides, out etwOverride))
            {
                if (!_configuration.GetIntValue(ForwarderOverrideType.ETWOverrides.ToString(), out etwOverride))
                {
                    // default should be to run.  if the support team has explicitly forced us to turn of
                    // etw we only care about that value
                    return true;
                }
            }

            if (etwOverride == (int)ETWOverrides.EtwEventsDisable)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only flips _stopped and signals the loop; the loop's thread starts the session. Returns
        /// true when processing is already running.
        /// </summary>
        private bool StartETWProcessingIf()
        {
            lock(_lock)
            {
                if(_stopped)
                {
                    Log.Logger.Debug($"{_moduleName}: Triggering ETW trace session start.");
                    _stopped = false;

                    try
                    {
                        _stateChanged.Set();
                    }
                    catch(Exception e)
                    {
                        Log.Logger.Error($"{_moduleName}: Could not set _stateChanged. {e}");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Stopping the session makes the blocking Source.Process call in ETWProcessorTask return.
        /// _stopped is set first, so when the signal wakes the loop it sees the stopped state and
        /// goes back to waiting.
        /// </summary>
        private bool StopETWProcessingIf()
        {
            bool success = true;
            lock (_lock)
            {
                if (!_stopped)
                {
                    Log.Logger.Information($"{_moduleName}: Stopping ETW trace session.");
                    _stopped = true;

                    if (_session != null)
                    {
                        success = _session.Stop(true);
                    }

                    try
                    {
                        _stateChanged.Set();
                    }
                    catch(Exception e)
                    {
                        Log.Logger.Error($"{_moduleName}: Could not set _stateChanged. {e}");
                        success = false;
                    }
                }
            }
            return success;
        }

        // Returns a Task so we can initiate a Wait from the caller in certain scenarios
        public Task Worker()
        {
            // Each pass waits for the policy event or cancellation, then for a state change or
            // cancellation. A stopped state loops back, and a running state processes until the
            // session stops. Any processing exception is wrapped and rethrown, which ends the loop
            // and faults the returned task.
            return Task.Run(
                async () =>
                {
                    while(!_cancellationToken.IsCancellationRequested)
                    {
                        WaitHandle.WaitAny(new WaitHandle[] { FileSelection.PolicyConsumedEvent, _cancellationToken.WaitHandle });
                        // The wait runs on a pool thread so the blocking wait does not block
                        // the loop's thread.
                        await Task.Run(() => WaitHandle.WaitAny(new WaitHandle[] { this._stateChanged, _cancellationToken.WaitHandle }));

                        if (_stopped)
                        {
                            Log.Logger.Debug($"{_moduleName}: Stopped");
                            continue;
                        }

                        //support diagnostics that require starting the worker before tasks are consumed
                        _realtimeWorker = RealtimeWorker.GetReadInstance();

                        try
                        {
                            await Task.WhenAll(ETWProcessorTask());
                        }
                        catch(Exception e)
                        {
                            throw new Exception(_moduleName + ": Unable to process car case file.", e);
                        }                    
                    }
                }, _cancellationToken);
        }

        /// <summary>
        /// If ProcessETWEvent returns false, the task logs and exits at once without processing the
        /// session.
        /// </summary>
        private async Task ETWProcessorTask()
        {
            Log.Logger.Information($"{_moduleName}: ETWProcessorTask starting");

            if (ProcessETWEvent())
            {
                await Task.Run(() =>
                {
                    // Process blocks until session.Stop() is called
                    _session.Source.Process();
                });
            }

            Log.Logger.Information($"{_moduleName}: ETWProcessorTask exiting");
        }

        // Called when a new process is created on the system
        private void OnProcessCreate(ProcessTraceData data)
        {
            // Process create and terminate events are only logged at Debug level and nothing is
            // forwarded.
            if (ProcessETWEvent())
            {
                Log.Logger.Debug($"{_callbackName}: Process Create event: {data.ImageFileName}, " +
                                $"pid={data.ProcessID}, ppid={data.ParentID}, sessionId={data.SessionID}, " +
                                $"cmdLine={data.CommandLine}");
            }
        }

        // Called when process terminates on the system
        private void OnProcessTerminate(ProcessTraceData data)
        {
            if (ProcessETWEvent())
            {
                Log.Logger.Debug($"{_callbackName}: Process Terminate event: pid={data.ProcessID}");
            }
        }

        /// <summary>
        /// Callback invoked by the ETW thread for every new image load on the system.
        /// </summary>
        /// <param name="data">ETW structure containing list of file loaded, etc.</param>
        private void OnImageLoad(ImageLoadTraceData data)
        {
            if (ProcessETWEvent())
            {
                var fileName = data.FileName;
                Log.Logger.Verbose($"{_callbackName}: ImageLoad event: pid={data.ProcessID}, image={fileName}");
                // The raw name is logged first, and the normalized name is what gets filtered,
                // cached and forwarded.
                fileName = FileNormalize.NormalizeName(data.FileName);

                Log.Logger.Verbose($"{_callbackName}: imageName={fileName}");

                if(FileSelection.ShouldForwardRealtime(fileName, null, out var fileinfo))
                {
                    // When CheckNameCache returns false, the event is dropped before anything is
                    // queued or logged.
                    if(!_realtimeWorker.CheckNameCache(fileName, null, FileElementSource.ETW))
                    {
                        return;
                    }
                
                    var fileEl = new FileElement
                    {
                        Filename = fileName,
                        Source = FileElementSource.ETW
                    };

                    Log.Logger.Debug($"{_callbackName}: Forwarding image load {fileName}");

                    try
                    {
                        // Blocks the ETW callback thread until the channel accepts the element, so
                        // a channel that makes the write wait also delays event delivery. A
                        // cancelled token surfaces here as OperationCanceledException.
                        Task.Run(async () =>
                        {
                            await this._fileQ.WriteAsync(fileEl, _cancellationToken);
                        }).GetAwaiter().GetResult();

                        // Create a ImageLoadEvent
                        EventLogWriter.Instance.AddEvent(new EventLog.Event
                        {
                            Type = "ImageLoadEvent",
                            FilePath = fileName
                        });
                    }
                    catch(OperationCanceledException)
                    {
                        // A cancelled write also skips the ImageLoadEvent, because the event is
                        // added only after WriteAsync completes.
                        Log.Logger.Debug($"{_callbackName}: EventCallback - Operation was cancelled");
                    }
                }
            }
        }
    }
}
