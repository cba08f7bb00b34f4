/*
 * Registers and removes the Windows performance counter category that PerformanceCounters reads
 * and writes. Install creates the category with one 64-bit item counter per CounterType member,
 * but only when the category is absent. An existing category whose counters differ is left
 * unchanged, and PerformanceCounters handles that case by calling Uninstall and then Install. Both
 * methods log failures through Serilog and return normally instead of throwing, so a caller learns
 * that an install failed only by checking the category afterwards.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace MivoRia
{
    [SupportedOSPlatform("windows")]
	public class PerformanceCounterInstaller
	{
		/// <summary>
		/// Category name shared with PerformanceCounters, which checks that it exists, opens
		/// counters under it and compares its counter names with CounterType.
		/// </summary>
		public const string CounterCategory = "AlrelioForwarderCounters";
		private const string CounterCategoryHelp = "Contoso forwarder performance counters";

        /// <summary>
        /// Builds the whole counter set in the single Create call below. Because nothing happens
        /// when the category already exists, replacing a stale set of counters needs Uninstall
        /// first.
        /// </summary>
        public static void Install()
		{
            if(!PerformanceCounterCategory.Exists(CounterCategory))
            {
                (string Name, string Help)[] expectedCounters = new[]
                {
                        ( Name: PerformanceCounters.CounterType.FileOperations.ToString(), Help: "Count of file executions or modifications"),
                        ( Name: PerformanceCounters.CounterType.FileScans.ToString(), Help: "Count of files that were scanned"),
                        ( Name: PerformanceCounters.CounterType.FileScanErrors.ToString(), Help: "Count of files that failed scanning"),
                        ( Name: PerformanceCounters.CounterType.FileSightings.ToString(), Help: "Count of interesting files detected or modified"),
                        ( Name: PerformanceCounters.CounterType.FileSightingsAcknowledged.ToString(), Help: "Count of interesting files reported"),
                        ( Name: PerformanceCounters.CounterType.FileSightingsFailed.ToString(), Help: "Count of failed file sightings"),
                        ( Name: PerformanceCounters.CounterType.FileSightingsUnreported.ToString(), Help: "Count of unreported file sightings (current instance)"),
                        ( Name: PerformanceCounters.CounterType.FileUploadsCompleted.ToString(), Help: "Count of uploaded files"),
                        ( Name: PerformanceCounters.CounterType.FileUploadsFailed.ToString(), Help: "Count of files that failed to upload due to an error"),
                        ( Name: PerformanceCounters.CounterType.FileUploadsStarted.ToString(), Help: "Count of files requested for upload"),
                        ( Name: PerformanceCounters.CounterType.FileUploadTotalBytes.ToString(), Help: "The total size of file content uploaded (in bytes)"),
                        ( Name: PerformanceCounters.CounterType.FileUploadsPending.ToString(), Help: "Count of pending file uploads (current instance)"),
                        ( Name: PerformanceCounters.CounterType.ScanStarts.ToString(), Help: "Count of initiated full computer scans"),
                        ( Name: PerformanceCounters.CounterType.ScanCompletes.ToString(), Help: "Count of completed full computer scans"),
                        ( Name: PerformanceCounters.CounterType.UpdateRequests.ToString(), Help: "Count of software update requests"),
                        ( Name: PerformanceCounters.CounterType.UpdatesCompleted.ToString(), Help: "Count of completed software updates"),
                        ( Name: PerformanceCounters.CounterType.UpdatesFailed.ToString(), Help: "Count of failed software updates"),
                        ( Name: PerformanceCounters.CounterType.PolicyUpdates.ToString(), Help: "Count of policy update occurrences"),
                        ( Name: PerformanceCounters.CounterType.MetadataUploads.ToString(), Help: "Count of successful asset metadata uploads"),
                        ( Name: PerformanceCounters.CounterType.ForwarderRestarts.ToString(), Help: "Count of forwarder start events"),
                        ( Name: PerformanceCounters.CounterType.ForwarderRestartsDueCriticalError.ToString(), Help: "Count of forced restarts due to critical errors"),
                        ( Name: PerformanceCounters.CounterType.ForwarderAlerts.ToString(), Help: "Count of alerts"),
                        ( Name: PerformanceCounters.CounterType.ActionLogCollection.ToString(), Help: "Count of times the log collection was requested"),
                        ( Name: PerformanceCounters.CounterType.ActionSleep.ToString(), Help: "Count of times the forwarder was paused"),
                        ( Name: PerformanceCounters.CounterType.ActionWake.ToString(), Help: "Count of times the forwarder was resumed"),
                        ( Name: PerformanceCounters.CounterType.DriverEventsProcessed.ToString(), Help: "Count of events processed by the driver (current instance)"),
                        ( Name: PerformanceCounters.CounterType.DriverEventsDropped.ToString(), Help: "Count of events dropped by the driver (current instance)"),
                        ( Name: PerformanceCounters.CounterType.DriverEventQueueLength.ToString(), Help: "Length of driver event queue (current instance)"),
                        ( Name: PerformanceCounters.CounterType.TotalFilesFound.ToString(), Help: "Total number of files detected by the scanner"),
                        ( Name: PerformanceCounters.CounterType.TotalInterestingFilesFound.ToString(), Help: "Total number of interesting files detected by the scanner"),
                        ( Name: PerformanceCounters.CounterType.DotNetNativeImagesFiltered.ToString(), Help: "Number of native images filtered"),
                        ( Name: PerformanceCounters.CounterType.DotNetFilesAdded.ToString(), Help: "Number of .NET files added to internal database"),
                        ( Name: PerformanceCounters.CounterType.DotNetFileHashLookupHits.ToString(), Help: "Number of successful .NET file lookups"),
                        ( Name: PerformanceCounters.CounterType.DotNetNativeImagesAdded.ToString(), Help: "Number of native images added to internal database"),
                        ( Name: PerformanceCounters.CounterType.DotNetSignedNativeImagesAdded.ToString(), Help: "Number of signed native images added to internal database"),
                        ( Name: PerformanceCounters.CounterType.DotNetOrphanedNativeImagesReported.ToString(), Help: "Number of orphaned native images reported to server"),
                        ( Name: PerformanceCounters.CounterType.DotNetStaleRecords.ToString(), Help: "Number of stale records detected"),
                        ( Name: PerformanceCounters.CounterType.InternalTelemetryStartTime.ToString(), Help: "Counters initialization time"),
                        ( Name: PerformanceCounters.CounterType.InternalCountersRevision.ToString(), Help: "Counters dataset revision"),
                };


                // Names come from CounterType.ToString(). Validation in PerformanceCounters
                // compares the category's counter count with the enum's member count and the name
                // at position i with (CounterType)i, so the list above must hold every member
                // once, in enum order.
                var counterList = new CounterCreationDataCollection();
                foreach (var counterInfo in expectedCounters)
                {
                    // Every counter is a plain 64-bit raw value. This fits the long values
                    // PerformanceCounters writes, including DateTime ticks for the start time and
                    // the revision number 1003.
                    counterList.Add(new CounterCreationData
                    {
                        CounterName = counterInfo.Name,
                        CounterHelp = counterInfo.Help,
                        CounterType = PerformanceCounterType.NumberOfItems64
                    });
                }

                try
                {
                    // SingleInstance gives one unnamed instance per counter, which matches
                    // PerformanceCounters opening each counter by category and name with no
                    // instance name. Create can throw, for example when the process lacks the
                    // rights to register a category.
                    PerformanceCounterCategory.Create(CounterCategory, CounterCategoryHelp, PerformanceCounterCategoryType.SingleInstance, counterList);
                }
                catch (Exception e)
                {
                    // The error is logged and swallowed, so Install returns normally; only a later
                    // check of the category shows that it is still missing.
                    Log.Logger.Error("PerformanceCounterInstaller: Failed to install counters. Error: " + e.Message);
                }
            }
        }

		/// <summary>
		/// Deletes the whole category, and with it every stored counter value, when the category
		/// exists. PerformanceCounters calls this before Install to rebuild a category that failed
		/// validation.
		/// </summary>
		public static void Uninstall()
		{
			try
			{
				// Checking first makes a missing category a quiet no-op, so no exception reaches
				// the log.
				if (PerformanceCounterCategory.Exists(CounterCategory))
				{
					PerformanceCounterCategory.Delete(CounterCategory);
				}
			}
			catch (Exception e)
			{
				// Failure is only logged. A category that could not be deleted remains, so a
				// following Install finds it and skips creation.
				Log.Logger.Error("PerformanceCounterInstaller: Failed to uninstall counters. Error: " + e.Message);

			}
		}
	}
}
