/*
 * Drains hashed files from a channel, turns each into a create sighting and hands it to a
 * FileStore, which keeps the records still to be reported. After each drain it posts unreported
 * records in batches of at most 100 to the asset's files endpoint. The FileStore then applies the
 * server's action for each file, and the files the server asks for are uploaded in parallel,
 * limited by a semaphore. While the store still holds unreported records, the loop also wakes
 * after RetryDelay without new input; it ends when the channel completes or the token is
 * cancelled.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using MivoRia;
using QuameDor.ApiModels;
using QuameDor.http;
using Serilog;

namespace QuameDor
{
    /// <summary>
    /// Sights hashed files to the server through the FileStore, applies the action returned for
    /// each file and uploads the files the server asks for.
    /// </summary>
    internal static class ApiWorker
    {
        private static readonly string _moduleName = "ApiWorker";

        // Most records sent in one sightings request.
        private const int MaxRecordsPerRequest = 100;

        /// <summary>
        /// Wait before records left unreported by a failed request or upload are sent again.
        /// </summary>
        internal static TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The server's reply to a sightings post: an action per reported file, plus RememberUntil,
        /// which goes to the FileStore when the batch is accepted (0 when the reply is empty).
        /// </summary>
        private class FileSightingsResponse
        {
            [JsonPropertyName("files")]
            public List<FileAction> Files { get; set; }

            [JsonPropertyName("remember_until")]
            public ulong RememberUntil { get; set; }
        }

        /// <summary>
        /// Runs the loop on the thread pool. Cancellation is logged and swallowed, so the returned
        /// task completes normally instead of faulting.
        /// </summary>
        public static Task CreateWorker(ChannelReader<HashElement> hashReader, string assetId, CancellationToken cancellationToken,
            Configuration configuration, IHttpClientFactory httpClientFactory)
        {
            return Task.Run(async () =>
            {
                Log.Logger.Information($"{_moduleName}: Started");
                FileStore fileStore = new FileStore();
                using SemaphoreSlim uploadSlots = new SemaphoreSlim((int)Math.Max(1, configuration.GetMaxNumberOfUploaders()));
                try
                {
                    // Completion finishes only after the writer completes and every item has been
                    // read, so queued hashes are drained before the loop stops.
                    while (!hashReader.Completion.IsCompleted)
                    {
                        if (fileStore.UnreportedFileRecordsExist())
                        {
                            // Records left for a retry go out after RetryDelay, or sooner with new files.
                            using var delay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            // The linked token fires on whichever comes first, the service token
                            // or this retry timer.
                            delay.CancelAfter(RetryDelay);
                            // Only the timer's cancellation is swallowed here; cancelling the
                            // service reaches the outer catch and stops the worker.
                            try
                            {
                                await hashReader.WaitToReadAsync(delay.Token);
                            }
                            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                            {
                            }
                        }
                        else if (!await hashReader.WaitToReadAsync(cancellationToken))
                        {
                            // WaitToReadAsync returns false once the channel is completed and
                            // empty.
                            break;
                        }

                        // Everything buffered is read at once, so a pass can hold many files. The
                        // list is empty when only the retry timer woke the loop.
                        var fileEvents = new List<FileSightingEvent>();
                        while (hashReader.TryRead(out HashElement hashElement))
                        {
                            fileEvents.Add(ToSightingEvent(hashElement));
                        }
                        // The counter grows by the records the store added, not by the number of
                        // events read.
                        ulong added = fileStore.ProcessFileEvents(fileEvents);
                        PerformanceCounters.IncrementBy(PerformanceCounters.CounterType.FileSightings, (long)added);
                        // Expiry is checked against the current Unix time in seconds on every
                        // pass, including passes woken only by the timer.
                        fileStore.RemoveExpiredFileRecords((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());

                        HttpClient client = httpClientFactory.CreateClient(HttpConstants.ASSET_NAMED_CLIENT);
                        // Batches continue while each is sent and all its uploads succeed. The
                        // first empty fetch or failure ends the pass and leaves the rest for the
                        // next wake-up.
                        while (await ReportFileRecordsAsync(fileStore, client, assetId, uploadSlots, cancellationToken))
                        {
                        }
                        PerformanceCounters.SetValue(PerformanceCounters.CounterType.FileSightingsUnreported, fileStore.UnreportedFileRecordCount);
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Logger.Information($"{_moduleName}: Operation cancelled.");
                }
                Log.Logger.Information($"{_moduleName}: Stopped");
            }, cancellationToken);
        }

        /// <summary>
        /// Null is passed so that every field comes from the hash element. The only identifier is
        /// the sha256, which FileStore needs for a create sighting to make a record.
        /// </summary>
        private static FileSightingEvent ToSightingEvent(HashElement hashElement)
        {
            var fileDescriptor = new FileDescriptor(null)
            {
                FilePath = hashElement.Filename,
                ExpectedAttributes = new ExpectedAttributes
                {
                    Identifiers = new List<Dictionary<string, string>> { new() { ["sha256"] = hashElement.Sha256 } },
                },
                FileOriginDetails = hashElement.FileOrigin,
            };
            return new FileSightingEvent { SightingContext = FileSightingEvent.Create, FileDescriptor = fileDescriptor };
        }

        /// <summary>
        /// Sends one batch of unreported records and carries out the answers. False when nothing
        /// was sent or something failed, so the caller waits before the next batch.
        /// </summary>
        private static async Task<bool> ReportFileRecordsAsync(FileStore fileStore, HttpClient client, string assetId,
            SemaphoreSlim uploadSlots, CancellationToken cancellationToken)
        {
            // For example, 250 unreported records go out as 100, 100 and 50, and the next, empty
            // fetch ends the pass.
            List<FileDescriptor> fileDescriptors = fileStore.FetchUnreportedFileRecords(MaxRecordsPerRequest);
            if (fileDescriptors.Count == 0)
            {
                return false;
            }

            FileSightingsResponse answer;
            try
            {
                using HttpResponseMessage response = await client.PostAsJsonAsync($"/v1/assets/{assetId}/files", new { files = fileDescriptors }, cancellationToken);
                // On a bad status the whole batch counts as failed and an alert carries the body
                // and status. The batch is never accepted, so its records stay for the retry.
                if (!response.IsSuccessStatusCode)
                {
                    string error = await response.Content.ReadAsStringAsync(cancellationToken);
                    Log.Logger.Error($"{_moduleName}: File sightings returned {response.StatusCode}: {error}");
                    PerformanceCounters.IncrementBy(PerformanceCounters.CounterType.FileSightingsFailed, fileDescriptors.Count);
                    ForwarderEventsQueue.GetInstance().AddAlertDetailsFileSightingsFailed(error, (uint)response.StatusCode);
                    return false;
                }
                answer = await response.Content.ReadFromJsonAsync<FileSightingsResponse>(cancellationToken: cancellationToken);
            }
            catch (Exception e) when (e is HttpRequestException || e is System.Text.Json.JsonException
                || (e is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Transport errors, unreadable JSON and timeouts (a TaskCanceledException while
                // the service token is live) are handled like a bad status, with status 0 in the
                // alert.
                Log.Logger.Error($"{_moduleName}: File sightings failed: {e.Message}");
                PerformanceCounters.IncrementBy(PerformanceCounters.CounterType.FileSightingsFailed, fileDescriptors.Count);
                ForwarderEventsQueue.GetInstance().AddAlertDetailsFileSightingsFailed(e.Message, 0);
                return false;
            }

            var uploadActions = new List<FileAction>();
            // A null reply or null file list means no actions, and the batch is still accepted
            // below.
            foreach (FileAction fileAction in answer?.Files ?? new List<FileAction>())
            {
                // The acknowledgment and uploadPending are separate results, so one file can be
                // counted and also queued for upload.
                if (fileStore.ProcessServerAction(fileAction, out bool uploadPending))
                {
                    PerformanceCounters.Increment(PerformanceCounters.CounterType.FileSightingsAcknowledged);
                }
                if (uploadPending)
                {
                    uploadActions.Add(fileAction);
                }
            }
            // Records must be reported before an upload failure can put them back for a retry.
            if (0 == fileStore.AcceptFetchedUnreportedFileRecords(answer?.RememberUntil ?? 0))
            {
                // When the store accepts nothing, no upload starts and the pass ends as a failure.
                return false;
            }

            // All uploads start together, but each waits for a slot; with 5 uploads and 2 slots,
            // no more than 2 post at once.
            bool[] uploaded = await Task.WhenAll(uploadActions.Select(async fileAction =>
            {
                await uploadSlots.WaitAsync(cancellationToken);
                try
                {
                    return await UploadFileAsync(fileStore, client, fileAction, new UploadElement { Filename = fileAction.FilePath }, cancellationToken);
                }
                finally
                {
                    // Released in finally, so an upload that throws does not keep its slot.
                    uploadSlots.Release();
                }
            }));
            // One failed upload makes the batch false and pauses further batches until the next
            // wake-up, even though the sightings were accepted.
            return uploaded.All(ok => ok);
        }

        /// <summary>
        /// Posts the action's fields, then the file. A failure is retried through the FileStore
        /// and raises an alert once the FileStore gives up.
        /// </summary>
        private static async Task<bool> UploadFileAsync(FileStore fileStore, HttpClient client, FileAction fileAction,
            UploadElement uploadElement, CancellationToken cancellationToken)
        {
            PerformanceCounters.Increment(PerformanceCounters.CounterType.FileUploadsStarted);
            // Stays 0 when the file cannot be opened, so the alert then reports size 0.
            long fileSize = 0;
            string error;
            try
            {
                using FileStream stream = SwellFileStreamFactory.SequentialReaderFactory(uploadElement.Filename);
                fileSize = stream.Length;
                using var content = new MultipartFormDataContent();
                // The server's fields go first as string parts. The file part, named "file",
                // carries only the file's name, not its directory.
                foreach (var (name, value) in fileAction.Fields)
                {
                    content.Add(new StringContent(value), name);
                }
                content.Add(new StreamContent(stream), "file", Path.GetFileName(uploadElement.Filename));

                using HttpResponseMessage response = await client.PostAsync(fileAction.UploadUrl, content, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    Log.Logger.Information($"{_moduleName}: Uploaded {uploadElement.Filename}");
                    PerformanceCounters.Increment(PerformanceCounters.CounterType.FileUploadsCompleted);
                    PerformanceCounters.IncrementBy(PerformanceCounters.CounterType.FileUploadTotalBytes, fileSize);
                    return true;
                }
                // For example, "403 Forbidden: " followed by the response body.
                error = $"{(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync(cancellationToken)}";
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is HttpRequestException
                || (e is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Open and read errors, transport errors and timeouts all count as a failed
                // upload; cancelling the service propagates instead.
                error = e.Message;
            }

            Log.Logger.Warning($"{_moduleName}: Upload of {uploadElement.Filename} failed: {error}");
            PerformanceCounters.Increment(PerformanceCounters.CounterType.FileUploadsFailed);
            // The descriptor is built from the action so the store can match the record by its
            // path. A false return means the store has given up retrying, and only then is the
            // alert raised.
            if (!fileStore.SetFileUploadFailed(new FileDescriptor(fileAction)))
            {
                // The first sha256 found among the action's identifiers, or null when there is
                // none.
                string sha256 = fileAction.ExpectedAttributes?.Identifiers?.Select(i => i.GetValueOrDefault("sha256")).FirstOrDefault(h => h != null);
                ForwarderEventsQueue.GetInstance().AddAlertFileUploadFailed(error, fileAction.UploadUrl, uploadElement.Filename, (ulong)fileSize, sha256);
            }
            return false;
        }
    }
}
