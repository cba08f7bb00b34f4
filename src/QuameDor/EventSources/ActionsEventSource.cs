/*
 * Polls the asset API for pending actions and carries each one out: update, log collection, sleep,
 * wake or scan. Receive passes only ActionRequestEvent on to QueryActionAsync, which calls
 * ActionCheck; that waits until no updater lock file exists, clears the update folder, then
 * CheckServerForActions fetches the action list and handles the actions one at a time in ascending
 * Id order, reporting most outcomes through PostActionResult. An update downloads a package into
 * memory, checks its SHA-256, unzips it into the update folder and runs the updater found there.
 * The _updaterTask field, swapped with Interlocked, stops a second update from starting while one
 * is running, and Token cancels the waits, requests and the updater wait.
 */
namespace QuameDor.EventSources;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using Polly;
using Serilog;

using MivoRia;

using QuameDor.Actions;
using QuameDor.ApiModels;
using QuameDor.Events;
using QuameDor.EventSources;
using QuameDor.http;
using QuameDor;

using static MivoRia.SwellCommon;

public sealed partial class ActionsEventSource : EventConsumers.IEventConsumer, IEventSource
{
    /// <summary>
    /// The configuration singleton taken from RegistryConfiguration.Instance at construction; it
    /// supplies the asset id, log level, scan settings, installation mode and the server-suspension
    /// state.
    /// </summary>
    public readonly Configuration _configuration;
    private readonly IHttpClientFactory _factory;
    private readonly EventBus _bus;

    /// <summary>
    /// Assigned by the owner after construction; until then it is default(CancellationToken), which
    /// can never be cancelled, so delays, requests and the updater wait cannot be interrupted.
    /// </summary>
    public CancellationToken Token { get; set; }
    private readonly string _moduleName = "ActionsEventSource";

    /// <summary>
    /// These two strings are the only status values this class passes to PostActionResult.
    /// </summary>
    private readonly string _statusSuccess = "SUCCESS";
    private readonly string _statusFailed = "FAILED";

    /// <summary>
    /// Null while no update is running. CheckServerForActions puts Task.CompletedTask here as a
    /// claim while the package downloads, replaces it with the RunUpdater task, and resets it to
    /// null in a finally block.
    /// </summary>
    private Task _updaterTask;

    /// <summary>
    /// Registration happens here, so Receive can be called for ACTION_REQUEST_EVENT before Token
    /// has been assigned.
    /// </summary>
    public ActionsEventSource(IHttpClientFactory httpClientFactory, EventBus bus)
    {
        _factory = httpClientFactory;
        _configuration = RegistryConfiguration.Instance;
        _bus = bus;

        _bus.RegisterConsumer(this, (int)EventID.ACTION_REQUEST_EVENT);
    }

    /// <summary>
    /// Buffers the whole package in memory because the bytes are read twice: once to hash them and
    /// once to unzip them. Returns true only after extraction completes. A hash mismatch returns
    /// false before anything is written. Any exception, such as a network failure, a non-success
    /// status from GetStreamAsync, a corrupt zip or a file that already exists during extraction,
    /// is logged and also returns false.
    /// </summary>
    public async Task<bool> DownloadValidateExtract(string url, string payloadHash)
    {
        try
        {
            var httpClient = _factory.CreateClient(HttpConstants.ASSET_NAMED_CLIENT);
            Log.Logger.Debug(_moduleName + ": Attempting to download update from " + url);
            await using (var responseStream = await httpClient.GetStreamAsync(url))
            {
                await using (var memoryStream = new MemoryStream())
                {
                    await responseStream.CopyToAsync(memoryStream);

                    Log.Logger.Debug(_moduleName + ": Validating sha256 for update package");
                    // CopyToAsync leaves the position at the end. Without this rewind the hash
                    // would cover no bytes and could never match.
                    memoryStream.Position = 0;

                    using (var sha256 = SHA256.Create())
                    {
                        var hash = await sha256.ComputeHashAsync(memoryStream);
                        // The comparison below ignores letter case under the current culture, so
                        // the expected hash matches whatever casing HashToString produces.
                        string hashString = HashWorker.HashToString(hash);

                        // fail the hash check if actual != expected
                        if (!payloadHash.Equals(hashString, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Log.Logger.Error(
                                $"{_moduleName}: Failed to validate hash for update package. Expected {payloadHash}, got {hashString}");
                            return false;
                        }
                    }

                    Log.Logger.Debug(_moduleName + ": Extracting package to update folder " + GetUpdatePath());
                    // The hash pass read to the end again, so the stream is rewound once more
                    // before the archive reads it.
                    memoryStream.Position = 0;
                    using (ZipArchive archive = new ZipArchive(memoryStream))
                    {
                        // ExtractToDirectory does not overwrite, so a file already in the folder
                        // throws and ends in the catch below. ActionCheck deletes the folder
                        // before each poll so extraction starts empty.
                        archive.ExtractToDirectory(GetUpdatePath());
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only ex.Message is logged, and the method falls through to return false.
            Log.Logger.Error($"{_moduleName}: Failed to process update package {url} - {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Returns true only when three things hold: the Global\_MSIExecute mutex exists, a process
    /// named msiexec, TrustedInstaller or MSIExecute is running, and the mutex cannot be taken
    /// within the timeout. If the mutex does not exist, OpenExisting throws
    /// WaitHandleCannotBeOpenedException, which is caught, and the result is false without waiting.
    /// If the mutex exists but none of those processes runs, the result is also false at once.
    /// </summary>
    private bool IsInstallerActive(TimeSpan timeout, CancellationToken cancellationToken)
    {
        bool result = false;
        try
        {
            using (Mutex mutex = Mutex.OpenExisting(@"Global\_MSIExecute"))
            {
                bool msiexecActive = Process.GetProcessesByName("msiexec").Any();
                bool trustedInstallerActive = Process.GetProcessesByName("TrustedInstaller").Any();
                bool MSIExecuteActive = Process.GetProcessesByName("MSIExecute").Any();

                if (msiexecActive || trustedInstallerActive || MSIExecuteActive)
                {
                    Log.Logger.Information(
                        $"{_moduleName}: Detected another installation in progress. Initiating wait with a timeout of {timeout.TotalSeconds} seconds");
                    // CanAcquireMutex returns false on timeout or cancellation, so true here means
                    // an installation still holds the mutex.
                    result = !CanAcquireMutex(mutex, timeout, cancellationToken);
                }
            }
        }
        catch (WaitHandleCannotBeOpenedException ex)
        {
        }

        return result;
    }

    /// <summary>
    /// Waits on the mutex and on the token's wait handle together. WaitAny returns the index of the
    /// signalled handle, the lowest index if both are signalled, or WaitHandle.WaitTimeout, which
    /// falls to default. Index 0 means this thread now owns the mutex; it is released at once
    /// because only availability is being tested. An abandoned mutex also becomes owned by the
    /// caller, so that path releases it and reports true.
    /// </summary>
    public static bool CanAcquireMutex(Mutex mutex, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var handles = new WaitHandle[] { mutex, cancellationToken.WaitHandle };
        try
        {
            switch (WaitHandle.WaitAny(handles, timeout))
            {
                case 0:
                    mutex.ReleaseMutex();
                    return true;
                case 1:
                default:
                    return false;
            }
        }
        catch (AbandonedMutexException)
        {
            mutex.ReleaseMutex();
            return true;
        }
    }

    /// <summary>
    /// Requires exactly one SwellUpdate.exe directly inside the update folder; otherwise it posts
    /// FAILED and returns. It then disables anti-tamper and waits up to 60 seconds for any other
    /// installation. It launches the updater with log level, asset id and action id as arguments,
    /// and waits for it to exit. This method posts no success result itself; the action id goes to
    /// the updater.
    /// </summary>
    private async Task RunUpdater(HttpClient client, ForwarderAction action)
    {
        // make sure exactly one installer exec
        var installers = Directory.GetFiles(GetUpdatePath(), "SwellUpdate.exe");

        // can't start the updater? then fail this action
        if (null == installers || installers.Length != 1)
        {
            await PostActionResult(client, _configuration.GetAssetId(), action.Id, _statusFailed,
                "Unexpected update package contents");
            Log.Logger.Error(_moduleName + ": No update executable found in " + GetUpdatePath());
            return;
        }

        // anti-tamper needs to be disabled for the updater to succeed
        Log.Logger.Information(_moduleName + ": Disabling anti-tamper before running update");
        // Anti-tamper stays disabled for the updater; only a cancellation before the updater is
        // launched turns it back on.
        DriverConnection.GetInstance().SetAntitamperState(false);

        // The result is only logged; execution goes on to the cancellation check and launch either
        // way.
        if (IsInstallerActive(TimeSpan.FromSeconds(60), Token))
        {
            Log.Logger.Error(_moduleName + ": The forwarder updater has detected that another installation is " +
                             "currently in progress");
        }


        // IsInstallerActive returns early when Token fires, so cancellation during that wait is
        // caught here, before the updater is launched.
        if (Token.IsCancellationRequested)
        {
            Log.Logger.Warning(_moduleName + ": Update is canceled. Exiting...");
            DriverConnection.GetInstance().SetAntitamperState(true);
            return;
        }

        // launch the updater process
        var updaterProcessStartInfo = new ProcessStartInfo
        {
            FileName = installers[0],
            Arguments = string.Format($"{_configuration.GetLogLevel()} {_configuration.GetAssetId()} {action.Id}"),
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            CreateNoWindow = true,
            ErrorDialog = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = false
        };
        // Arguments are space-separated in this order: log level, asset id, action id.
        Log.Logger.Information($"{_moduleName}: Launching {updaterProcessStartInfo.FileName} {updaterProcessStartInfo.Arguments}");
        using (var updateProcess = Process.Start(updaterProcessStartInfo))
        {
            Log.Logger.Information($"{_moduleName}: Update process started. PID is {updateProcess.Id}");
            // When Token is cancelled, this throws OperationCanceledException. WaitForExitAsync
            // does not stop the process, so the updater keeps running while the exception
            // propagates to CheckServerForActions.
            await updateProcess.WaitForExitAsync(Token);
            Log.Logger.Warning($"{_moduleName}: Update process exited with code {updateProcess.ExitCode}");

            // Runs after every exit, whatever the exit code.
            ServiceWorker.DetectAndAuditProductUpdate(_configuration);
        }
    }

    /// <summary>
    /// True only when GetLongValue finds no backscan-start value and a full-volume-scan value
    /// exists and is non-zero. For example, with no start time and a full mode of 1 it returns
    /// true; a full mode of 0 or a stored start time gives false.
    /// </summary>
    private bool ScanOnWakeEnabled()
    {
        var backscanStartedTime = 0L;
        bool backscanStartedTimeAbsent = !_configuration.GetLongValue(
            ScanConfiguration._backscanStartedTimeName,
            out backscanStartedTime);
        var fullScanMode = 0;
        var fullModeExists = _configuration.GetIntValue(ScanConfiguration._fullVolumeScanName, out fullScanMode);
        return backscanStartedTimeAbsent && fullModeExists && fullScanMode != 0;
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so a scan failure does not change the Wake action's
    /// posted result.
    /// </summary>
    private void ScanOnWake()
    {
        try
        {
            if (ScanOnWakeEnabled())
            {
                ScanWorker.SignalScanStart();
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Error(_moduleName + ": Exception occurred while starting a new scan: " + ex.Message);
        }
    }

    /// <summary>
    /// Skips the poll entirely while server communication is suspended. A 503 or 429 response
    /// suspends it, using a retry-after value that the HTTP policy may have placed in the Polly
    /// context. Every exception, including cancellation and an updater wait cut short, is logged at
    /// the bottom and not rethrown.
    /// </summary>
    public async Task CheckServerForActions()
    {
        try
        {
            if (_configuration.IsServerCommunicationSuspended)
            {
                Log.Logger.Error(_moduleName + ": Server unavailable. Exiting");
                return;
            }

            var context = new Context();

            var client = _factory.CreateClient(HttpConstants.ASSET_NAMED_CLIENT);
            using (var request = new HttpRequestMessage(
                       HttpMethod.Get,
                       GetAssetAPI() + "/v1/assets/" + _configuration.GetAssetId() + "/actions"))
            {
                // Attaching the context lets the client's policies write into it; the retry-after
                // lookup below reads from the same object.
                request.SetPolicyExecutionContext(context);

                request.Headers.Add("FORWARDER_VERSION", GetExecutableVersion());

                // SendAsync does not throw on error status codes, so success is tested explicitly
                // below.
                var getActionsResponseRaw = await client.SendAsync(request, Token);

                if (!getActionsResponseRaw.IsSuccessStatusCode)
                {
                    if (getActionsResponseRaw.StatusCode == HttpStatusCode.ServiceUnavailable ||
                        getActionsResponseRaw.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        // When the policy stored no retry-after value, null is passed to
                        // SuspendServerCommunication.
                        var retryAfter = context.ContainsKey(HttpClientPolicy.RetryAfterKey) ? context[HttpClientPolicy.RetryAfterKey] : null;
                        _configuration.SuspendServerCommunication(retryAfter);
                    }

                    var errString = await getActionsResponseRaw.Content.ReadAsStringAsync();
                    Log.Logger.Error($"{_moduleName}: Get forwarder actions API failed, {getActionsResponseRaw.StatusCode}: {errString}");
                    return;
                }

                Log.Logger.Information(_moduleName + ": Get forwarder actions API call successful");

                GetActionsResponse actionsResponse = null;

                try
                {
                    actionsResponse =
                        await getActionsResponseRaw.Content.ReadFromJsonAsync<GetActionsResponse>(cancellationToken: Token);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(_moduleName + ": Unable to de-serialize GetActionsResponse: " + ex.Message);
                    return;
                }

                if (actionsResponse.Actions != null)
                {
                    // Each action is awaited before the next starts, so an update action holds
                    // back all later actions until the updater process exits.
                    foreach (var action in actionsResponse.Actions.OrderBy(action => action.Id))
                    {
                        if (action.Update != null)
                        {
                            // The exchange only succeeds when the field is null. A null return
                            // means this call has claimed the updater slot with the CompletedTask
                            // placeholder. A non-null return means another concurrent poll is
                            // mid-update, and this update action is skipped without posting a
                            // result.
                            var updaterTask = Interlocked.CompareExchange(ref _updaterTask, Task.CompletedTask, null);

                            if (updaterTask == null)
                            {
                                try
                                {
                                    Log.Logger.Information(
                                        $"{_moduleName}: Retrieved update action ID {action.Id} for version {action.Update.Version.ToString()}.{action.Update.BuildNumber}");
                                    // Only major.minor.patch goes to the audit entry, for example
                                    // 2.3.1; the build number appears only in the log line above.
                                    var actionVersion =
                                        $"{action.Update.Version.Major}.{action.Update.Version.Minor}.{action.Update.Version.Patch}";

                                    PerformanceCounters.Increment(PerformanceCounters.CounterType.UpdateRequests);
                                    ForwarderEventsQueue.GetInstance()
                                        .AddAuditLogUpdateRequested(action.Update.DownloadUrl,
                                            action.Update.BinarySha256, actionVersion);

                                    if (await DownloadValidateExtract(action.Update.DownloadUrl,
                                            action.Update.BinarySha256))
                                    {
                                        // The placeholder is replaced before awaiting, so
                                        // concurrent polls still see a non-null field for the
                                        // whole update.
                                        var updaterRunner = RunUpdater(client, action);
                                        Interlocked.Exchange(ref _updaterTask, updaterRunner);
                                        await _updaterTask;
                                    }
                                    else
                                    {
                                        Log.Logger.Error($"{_moduleName}: DownloadValidateExtract failed for action id {action.Id}");
                                        await PostActionResult(client, _configuration.GetAssetId(), action.Id, _statusFailed,
                                            "Failed to process update package, check asset logs");
                                    }
                                }
                                finally
                                {
                                    // Runs on success, failure and exceptions alike, so a later
                                    // poll can claim the slot again.
                                    Interlocked.Exchange(ref _updaterTask, null);
                                }
                            }
                            else
                            {
                                Log.Logger.Warning(_moduleName + ": Skipping update action since updater is already running");
                            }
                        }
                        else if (action.Log != null)
                        {
                            Log.Logger.Information($"{_moduleName}: Received LogCollection action ID {action.Id}");
                            PerformanceCounters.Increment(PerformanceCounters.CounterType.ActionLogCollection);

                            // When collection fails, nothing is uploaded and no result is posted
                            // for this action.
                            if (!DiagnosticCollectionAction.RunLogCollection())
                            {
                                Serilog.Log.Logger.Error(_moduleName + ": diagnostic log creation failed");
                            }
                            else
                            {
                                using (var content = new MultipartFormDataContent())
                                {
                                    // The whole upload, including the result post, sits inside
                                    // this check. When Fields is null or empty, the zip is neither
                                    // uploaded nor reported.
                                    if (action.Log.Fields != null && action.Log.Fields.Count > 0)
                                    {
                                        foreach (var pair in action.Log.Fields)
                                        {
                                            // That key is never copied into the form.
                                            if (pair.Key.Equals("x-goog-meta-date")) continue;

                                            // Clearing ContentType leaves each form part with only
                                            // its content-disposition name.
                                            var formValue = new StringContent(pair.Value)
                                            {
                                                Headers = { ContentType = null }
                                            };
                                            // The key is wrapped in quotes here, so the
                                            // disposition name is sent quoted.
                                            content.Add(formValue, $"\"{pair.Key}\"");
                                        }

                                        var logCollectionFile =
                                            Path.Combine(GetAppDataPath(), "log_collection.zip");
                                        var fileName = Path.GetFileName(logCollectionFile);
                                        // FileShare.ReadWrite lets the zip be opened even if
                                        // another handle still has it open for writing;
                                        // FileShare.Delete lets LogCollectionUploadedEventConsumer,
                                        // dispatched below, delete it while this handle is open.
                                        await using (var fs = new FileStream(logCollectionFile,
                                                         FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                        using (var fileContent = new StreamContent(fs))
                                        {
                                            fileContent.Headers.ContentType =
                                                new System.Net.Http.Headers.MediaTypeHeaderValue(
                                                    "application/octet-stream");
                                            // The zip goes out as the part named "file", carrying
                                            // its own file name.
                                            fileContent.Headers.ContentDisposition = System.Net.Http.Headers
                                                .ContentDispositionHeaderValue.Parse(
                                                    "form-data; name=\"file\"; filename=\"" + fileName + "\"");
                                            content.Add(fileContent);

                                            HttpResponseMessage response = null;
                                            string errorString = "";
                                            try
                                            {
                                                // Exceptions here, including cancellation, leave
                                                // response null. Cancellation is not logged.
                                                response = await client.PostAsync(action.Log.UploadUrl,
                                                    content, Token);
                                                if (!response.IsSuccessStatusCode)
                                                {
                                                    errorString = await response.Content.ReadAsStringAsync();
                                                    Serilog.Log.Logger.Error(
                                                        $"{_moduleName}: Log Collection upload failed, {response.StatusCode}: { errorString}");
                                                }
                                                else
                                                {
                                                    Serilog.Log.Logger.Information(
                                                        _moduleName + ": Successfully uploaded " + fileName);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                if (!Token.IsCancellationRequested)
                                                {
                                                    Serilog.Log.Logger.Error(
                                                        $"{_moduleName}: Exception attempting to upload {fileName}: {ex.Message} {ex.StackTrace}");
                                                }
                                            }

                                            // FAILED covers both a thrown request and a
                                            // non-success status. errorString holds the response
                                            // body only in the second case and stays empty after
                                            // an exception.
                                            string status;
                                            if (response == null || !response.IsSuccessStatusCode)
                                            {
                                                status = _statusFailed;
                                            }
                                            else
                                            {
                                                status = _statusSuccess;
                                                // The uploaded event is dispatched only after a
                                                // successful upload.
                                                await _bus.DispatchEvent(new LogCollectionUploadedEvent());
                                            }

                                            await PostActionResult(client, _configuration.GetAssetId(), action.Id, status,
                                                errorString);

                                            response = null;
                                        }
                                    }
                                }
                            }
                        }
                        // next block is sleep action
                        else if (action.Sleep != null)
                        {
                            Log.Logger.Information($"{_moduleName}: Received Sleep action ID {action.Id}");
                            var resultValue = _statusFailed;
                            // SUCCESS is reported only when EnableSleepMode(true) returns true.
                            if (SleepWakeActions.EnableSleepMode(true))
                            {
                                resultValue = _statusSuccess;
                            }

                            await PostActionResult(client, _configuration.GetAssetId(), action.Id,
                                resultValue, "");
                        }
                        // next block is wake action
                        else if (action.Wake != null)
                        {
                            Log.Logger.Information($"{_moduleName}: Received Wake action ID {action.Id}");
                            var result = _statusFailed;
                            // A stored PASSIVE installation mode is removed before leaving sleep
                            // mode. Other modes, or a failed load, leave the configuration as it
                            // is.
                            if (_configuration.LoadInstallationMode(out ApiModels.AssetPolicy.ForwarderMode mode) &&
                                ApiModels.AssetPolicy.ForwarderMode.PASSIVE == mode)
                            {
                                _configuration.RemoveInstallationMode();
                            }

                            // A scan on wake is attempted only when leaving sleep mode succeeded.
                            if (SleepWakeActions.EnableSleepMode(false))
                            {
                                result = _statusSuccess;
                                ScanOnWake();
                            }

                            // The policy is sent whether or not the wake succeeded. When the
                            // action carries no policy, a PolicyRequestEvent is dispatched
                            // instead, which PolicyEventSource answers by fetching the policy from
                            // the server.
                            if (action.Wake.Policy != null)
                            {
                                await _bus.DispatchEvent(new PolicyEvent { Policy = action.Wake.Policy });
                            }
                            else
                            {
                                Log.Warning($"{_moduleName}: Policy object is missing from Wake action with Id {action.Id}");
                                Log.Information(_moduleName + ": Requesting policy");
                                await _bus.DispatchEvent(new PolicyRequestEvent());
                            }

                            await PostActionResult(client, _configuration.GetAssetId(), action.Id, result, "");
                        }
                        // next block is scan action
                        else if (action.Scan != null)
                        {
                            Log.Logger.Information($"{_moduleName}: Received Scan action ID {action.Id}");
                            // Starts as SUCCESS and switches to FAILED when the background scanner
                            // is disabled or SignalScanStart throws; resultStr carries the reason
                            // to the server.
                            var result = _statusSuccess;
                            string resultStr = "";
                            try
                            {
                                if (_configuration.SubsystemConfiguration.BackgroundScannerEnabled)
                                {
                                    ScanWorker.SignalScanStart();
                                }
                                else
                                {
                                    resultStr = "Background scan is not enabled";
                                    Log.Logger.Error(_moduleName +
                                        ": Scanning cannot be initiated because background scanning is disabled");
                                    result = _statusFailed;
                                }
                            }
                            catch (Exception ex)
                            {
                                result = _statusFailed;
                                resultStr = ex.Message;
                                Log.Logger.Error(_moduleName + ": Exception occurred while starting a manual scan: " +
                                                 ex.Message);
                            }

                            await PostActionResult(client, _configuration.GetAssetId(), action.Id, result, resultStr);
                        }
                        else
                        {
                            // Unknown actions are logged at debug level only; no result is posted
                            // for them.
                            Serilog.Log.Logger.Debug($"{_moduleName}: Received unknown action ID {action.Id}");
                        }
                    }
                }
                else
                {
                    Serilog.Log.Logger.Debug(_moduleName + ": No forwarder actions were returned");
                }
            }
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            // Only one level of inner exception is added to the message.
            if (ex.InnerException != null)
            {
                message = message + " " + ex.InnerException.Message;
            }

            Serilog.Log.Logger.Error(_moduleName + ": Exception caught in CheckServerForActions. " + message);
        }
    }

    /// <summary>
    /// Checks every 60 seconds until the updater lock file is gone. A cancelled delay throws
    /// OperationCanceledException, which QueryActionAsync catches. The update folder is then
    /// removed recursively, with any error, such as a missing folder, ignored, so the next
    /// extraction starts from an empty folder.
    /// </summary>
    public async Task ActionCheck()
    {
        // Wait if updater is in progress
        while (File.Exists(GetUpdateLockFile()))
        {
            Log.Logger.Information($"{_moduleName}: Updater lock file present, waiting 60000 ms...");
            await Task.Delay(60000, Token);
        }

        // Clean up after the updater
        Log.Logger.Debug(_moduleName + ": Deleting previous update files");
        try
        {
            Directory.Delete(GetUpdatePath(), true);
        }
        catch
        {
        }

        await CheckServerForActions();
    }

    /// <summary>
    /// All exceptions stop here; cancellation is logged at information level and anything else as
    /// an error.
    /// </summary>
    public async Task QueryActionAsync()
    {
        Log.Logger.Debug(_moduleName + ": QueryActionAsync enter");

        try
        {
            await ActionCheck();
        }
        catch (OperationCanceledException)
        {
            Log.Logger.Information(_moduleName + ": Operation was cancelled");
        }
        catch (Exception ex)
        {
            Log.Logger.Error(_moduleName + ": Exception while checking for actions: " + ex.Message);
        }

        Log.Logger.Debug(_moduleName + ": QueryActionAsync exit");
    }

    /// <summary>
    /// Matches the exact runtime type, so subclasses of ActionRequestEvent are rejected. Returns
    /// true once the poll finishes, even when the poll itself failed.
    /// </summary>
    public async Task<bool> Receive(IEvent e)
    {
        if (e.GetType() != typeof(ActionRequestEvent))
        {
            return false;
        }

        await QueryActionAsync();
        return true;
    }
}
