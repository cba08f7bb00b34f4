/*
 * Keeps one 64-bit counter per CounterType member in a process-wide singleton. The counters live
 * in the Windows category registered by PerformanceCounterInstaller when that category matches the
 * enum, and in adapters built from the counter name otherwise. The first static call goes through
 * ValidateInstance, which installs the category and builds the singleton once; if that fails,
 * every static accessor does nothing and returns 0 or false. GetCounters exports name/value pairs
 * plus the running time, and LoadCounters restores such a snapshot, migrating sets saved at
 * revisions 1001 and 1002 to the current enum.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;

namespace MivoRia
{
    [SupportedOSPlatform("windows")]
	public class PerformanceCounters
	{
		// the first number is the major version (breaking change), the second is the minor (allows added counters at the end without break)
		private static readonly ushort majorVersion = 1;
		private static readonly ushort minorVersion = 3;

		/// <summary>
		/// Packs the two versions as major*1000 + minor, so 1 and 3 give 1003. This value is stored
		/// in InternalCountersRevision, and the Migrate switch recognizes only 1001, 1002 and 1003,
		/// so a snapshot tagged with any other revision is rejected.
		/// </summary>
		public static ulong CountersRevision { get { return (ulong)((majorVersion * 1000) + minorVersion); } }

		private static readonly string _moduleName = "PerformanceCounters";
		/// <summary>
		/// Set on the first lazy creation attempt, so a failed install or creation is not retried
		/// on every counter call.
		/// </summary>
		private static bool createInstanceOnDemandIsCalled = false;

		/// <summary>
		/// Builds the singleton only when none exists and the category is registered; otherwise
		/// _instance stays null and the static accessors do nothing.
		/// </summary>
		public static void CreateInstance()
        {
            if(_instance == null)
            {
				if (PerformanceCounterCategory.Exists(PerformanceCounterInstaller.CounterCategory))
				{
					_instance = new PerformanceCounters(false);
				}
			}
			
        }

        /// <summary>
        /// Returns a separate object backed only by name-built adapters. It skips the category
        /// check and does not replace the shared singleton.
        /// </summary>
        public static PerformanceCounters CreateTestInstance()
        {
            return new PerformanceCounters(true);
        }

        /// <summary>
        /// Returns true only when all of these hold: the category exists, it has exactly as many
        /// counters as CounterType has members, each counter name equals the enum member at the
        /// same index, and the stored revision is 0 or CountersRevision. Any exception is logged
        /// and counts as a mismatch.
        /// </summary>
        private static bool ValidatePerformanceCounterDataSetVersion()
        {
			try
			{
				if (!PerformanceCounterCategory.Exists(PerformanceCounterInstaller.CounterCategory))
				{
					Log.Logger.Warning(_moduleName + ": The performance counter category '" + PerformanceCounterInstaller.CounterCategory + "' does not exist");
					return false;
				}

                PerformanceCounterCategory category = new PerformanceCounterCategory(PerformanceCounterInstaller.CounterCategory);
                // Each returned counter is disposed as soon as its name is read; only the names
                // are kept, in the order the category returns them.
                var counters = category.GetCounters().Select(c => { using (c) { return c.CounterName; } }).ToArray();

				var expectedCounters = Enum.GetValues(typeof(CounterType));
                if (counters.Length != expectedCounters.Length)
                {
                    Log.Logger.Error($"{_moduleName}: The performance counter category '{PerformanceCounterInstaller.CounterCategory}' has {counters.Length} counters, but {expectedCounters.Length} were expected.");
                    return false;
                }

                // Position matters, because the counters array is indexed by the enum's integer
                // value, so counter i must be named (CounterType)i.
                for (var i = 0; i < expectedCounters.Length; i++)
                {
                    var expectedValue = ((CounterType)i).ToString();
					var counter = counters[i];
					if (expectedValue != counter)
                    {
                        Log.Logger.Error($"{_moduleName}: In performance counter category '{PerformanceCounterInstaller.CounterCategory}', counter '{counter}' is at position {i}, but '{(CounterType)i}' was expected.");
                        return false;
                    }

                    if (counter == CounterType.InternalCountersRevision.ToString())
                    {
                        using var counterRevision = new PerformanceCounter(PerformanceCounterInstaller.CounterCategory, ((CounterType)i).ToString(), false);
                        // A raw value of 0 is accepted because a newly created category starts at
                        // 0 and the constructor then writes the revision. Any other value, such as
                        // 1002, marks a category built for another counter set.
                        if (counterRevision.RawValue != 0 && counterRevision.RawValue != (int)CountersRevision)
						{
							Log.Logger.Error($"{_moduleName}: The performance counter category '{PerformanceCounterInstaller.CounterCategory}' has schema version {counterRevision.RawValue}; expected '{CountersRevision}'.");
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
			{
				Log.Logger.Error(_moduleName + ": ValidatePerformanceCounterDataSetVersion exception: " + e.Message);
			}


			return false;
        }

		/// <summary>
		/// Captured when the object is built; _GetCounters measures this session's running time
		/// from it.
		/// </summary>
		private ulong startTickCount = (ulong)Environment.TickCount64;

		/// <summary>
		/// When forceUseOfInternalCounters is false and validation fails, the category is deleted,
		/// recreated and checked again. The object falls back to name-built adapters only if that
		/// second check fails or the rebuild throws. Deleting the category discards any values it
		/// held.
		/// </summary>
		private PerformanceCounters(bool forceUseOfInternalCounters)
        {
			bool useInternalCounters = forceUseOfInternalCounters;
			if(!useInternalCounters && !ValidatePerformanceCounterDataSetVersion())
			{
				try
				{
					PerformanceCounterInstaller.Uninstall();
					PerformanceCounterInstaller.Install();
					useInternalCounters = !ValidatePerformanceCounterDataSetVersion();
				}
				catch(Exception)
				{
					useInternalCounters = true;
				}
			}

			// One slot per CounterType member, indexed by the member's integer value.
			counters = new PerformanceCounterAdapter[Enum.GetValues(typeof(CounterType)).Length];
			for (int i = 0, length = Enum.GetValues(typeof(CounterType)).Length; i < length; i++)
			{
				var counter = useInternalCounters ? new PerformanceCounterAdapter(((CounterType)i).ToString()) : new PerformanceCounterAdapter(new PerformanceCounter(PerformanceCounterInstaller.CounterCategory, ((CounterType)i).ToString(), false));
				// Only zero values are seeded, so a system counter that already holds a start time
				// or revision from an earlier run keeps it.
				if (counter.RawValue == 0)
				{
					// this is not seconds as we may not be able to start counting from startup
					switch ((CounterType)i)
					{
						// Stores DateTime ticks (100 ns units), which _GetCounters turns back into
						// a UTC DateTime.
						case CounterType.InternalTelemetryStartTime:
							// .NET Tick Counter value
							counter.RawValue = DateTime.UtcNow.Ticks;
							break;

						case CounterType.InternalCountersRevision:
							counter.RawValue = (int)CountersRevision;
							break;
					}
				}

				counters[i] = counter;
			}

		}

		/// <summary>
		/// Lazily installs the category and creates the singleton on the first call that finds
		/// none. The flag blocks a second attempt, so after a failure every later call returns
		/// false.
		/// </summary>
		private static bool ValidateInstance()
        {
            if(_instance == null && !createInstanceOnDemandIsCalled)
            {
				createInstanceOnDemandIsCalled = true;
                PerformanceCounterInstaller.Install();
                CreateInstance();
            }

            return _instance != null;
		}

		public static void Increment(CounterType counter)
		{
			// The length check skips values outside the enum range, such as an arbitrary integer
			// cast to CounterType.
			if (ValidateInstance() && _instance.counters.Length > (int)counter)
			{ 
				PerformanceCounterAdapter cn = _instance.counters[(int)counter];
				if (cn != null)
				{
					cn.Increment();
				}
			}

		}

		public static void IncrementBy(CounterType counter, long value)
		{
			if (ValidateInstance() && _instance.counters.Length > (int)counter)
			{ 
				PerformanceCounterAdapter cn = _instance.counters[(int)counter];
				if (cn != null)
				{
					cn.IncrementBy(value);
				}
			}
		}

		public static ulong GetValue(CounterType counter)
		{
			// Returns 0 both when there is no instance and when the counter is out of range, so 0
			// alone does not show the counter was never incremented.
			return ValidateInstance() ? _instance._GetValue(counter) : 0;
		}

		public static bool SetValue(CounterType counter, long value)
		{
            return ValidateInstance() ? _instance._SetValue(counter, value) : false;
        }

		/// <summary>
		/// Raw values are cast from long to ulong, so a negative value written through _SetValue
		/// reads back as a large unsigned number.
		/// </summary>
		public ulong _GetValue(CounterType counter)
		{
			if (counters.Length > (int)counter)
			{ 
				PerformanceCounterAdapter cn = counters[(int)counter];
				if (cn != null)
				{
					return (ulong)cn.RawValue;
				}
			}

			return 0;
		}

		/// <summary>
		/// Replaces the raw value instead of adding to it, and returns true only when a counter
		/// exists at that index.
		/// </summary>
		public bool _SetValue(CounterType counter, long counterValue)
		{
			if (counters.Length > (int)counter)
			{ 
				PerformanceCounterAdapter cn = counters[(int)counter];
				if (cn != null)
				{
					cn.RawValue = counterValue;

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The outputs are reset and countersOut is cleared before the instance check, so on false
		/// the caller gets an empty dictionary, 0 seconds and DateTime.MinValue.
		/// </summary>
		public static bool GetCounters(bool includeInternalCounters, Dictionary<string, ulong> countersOut, out ulong totalSeconds, out DateTime startTime)
		{
			totalSeconds = 0;
			startTime = DateTime.MinValue;
			countersOut.Clear();

			if (ValidateInstance())
			{
				_instance._GetCounters(includeInternalCounters, countersOut, out totalSeconds, out startTime);
				return true;
			}

			return false;
		}

		public static bool LoadCounters(IReadOnlyDictionary<string, ulong> _counters, ulong totalSeconds)
		{
            return ValidateInstance() ? _instance._LoadCounters(_counters, totalSeconds) : false;
        }

		public void _GetCounters(bool includeInternalCounters, Dictionary<string, ulong> countersOut, out ulong totalSeconds, out DateTime startTime)
		{
			// The start time comes from the ticks written to InternalTelemetryStartTime at
			// construction, or restored by LoadCounters.
			ulong counterStartTime = _GetValue(CounterType.InternalTelemetryStartTime);
			startTime = new DateTime((long)counterStartTime, DateTimeKind.Utc);

			countersOut.Clear();
			if (counters.Length > 0)
			{ 
				foreach (PerformanceCounterAdapter cn in counters)
				{ 
					// Counters whose names start with Internal, that is the start time and the
					// revision, are left out unless includeInternalCounters is set.
					if (includeInternalCounters || !cn.CounterName.StartsWith("Internal")) 
					{ 
						countersOut.Add(cn.CounterName, (ulong)cn.RawValue);
					}
				}
			}

			// For example, if 125,400 ms passed since startTickCount and a loaded snapshot gave
			// 3,600 s, totalSeconds is 125 + 3,600 = 3,725; integer division drops the partial
			// second.
			totalSeconds = (ulong)(Environment.TickCount64 - (long)startTickCount) / 1000;		// manually compute run time from ticks
			totalSeconds = totalSeconds + totalDurationInSeconds;
		}

		/// <summary>
		/// Checks a saved snapshot against the TCounterType layout: the entry count must equal that
		/// enum's member count, and every key must parse as one of its names. Keys that also name a
		/// CounterType member are copied into counterSet. For the current layout, a key that does
		/// not parse as CounterType fails and empties counterSet. The revision entry is then
		/// overwritten with CountersRevision.
		/// </summary>
		private bool Migrate<TCounterType>(IReadOnlyDictionary<string, ulong> _counters, ref Dictionary<CounterType, ulong> counterSet) where TCounterType : struct, Enum
		{
			int expectedCounters = Enum.GetValues<TCounterType>().Length;
			if (expectedCounters != _counters.Count)
			{
				Log.Logger.Error($"{_moduleName}: Migration failed. Expected {expectedCounters} counters, but found {_counters.Count}.");
				return false;
			}

			foreach (var item in _counters)
			{
				if (!Enum.TryParse(item.Key, out TCounterType enumValue))
				{
					Log.Logger.Error($"{_moduleName}: Failed to parse counter {nameof(TCounterType)} type name: {item.Key}");
					counterSet.Clear();
					return false;
				}

				if (Enum.TryParse(item.Key, out CounterType counterType))
				{
					counterSet[counterType] = item.Value;
				}
				else if (typeof(CounterType) == typeof(TCounterType))
				{
					Log.Logger.Error(_moduleName + ": Failed to parse counter type name: " + item.Key);
					counterSet.Clear();
					return false;
				}
			}


			// Set it to the latest revision
			counterSet[CounterType.InternalCountersRevision] = CountersRevision;

			return true;
		}

		/// <summary>
		/// Chooses the source layout from the stored revision and fills zeros for counters that
		/// layout lacked, so a successful result holds every CounterType member. For example, a
		/// revision 1002 snapshot has 32 entries, and adding the seven DotNet counters gives 39.
		/// Revision 0 or any unknown value reaches the end and returns false.
		/// </summary>
		private bool Migrate(ulong counterSetRevision, IReadOnlyDictionary<string, ulong> _counters, ref Dictionary<CounterType, ulong> counterSet)
		{
			counterSet.Clear();

			switch (counterSetRevision)
			{
				case 1003:
					// No migration necessary
					return Migrate<CounterType>(_counters, ref counterSet);

				case 1002:
					if (Migrate<CounterType_rev1002>(_counters, ref counterSet))
					{
						// Augment the cache
						counterSet[CounterType.DotNetNativeImagesFiltered] = 0;
						counterSet[CounterType.DotNetFilesAdded] = 0;
						counterSet[CounterType.DotNetFileHashLookupHits] = 0;
						counterSet[CounterType.DotNetNativeImagesAdded] = 0;
						counterSet[CounterType.DotNetSignedNativeImagesAdded] = 0;
						counterSet[CounterType.DotNetOrphanedNativeImagesReported] = 0;
						counterSet[CounterType.DotNetStaleRecords] = 0;

						return true;
					}
					break;

				// A revision 1001 snapshot has 25 entries. Two pending counts, three driver
				// counts, two totals and seven DotNet counters bring it to 39.
				case 1001:
					if (Migrate<CounterType_rev1001>(_counters, ref counterSet))
					{
						// Augment the cache
						counterSet[CounterType.FileSightingsUnreported] = 0;
						counterSet[CounterType.FileUploadsPending] = 0;

						counterSet[CounterType.DriverEventsProcessed] = 0;
						counterSet[CounterType.DriverEventsDropped] = 0;
						counterSet[CounterType.DriverEventQueueLength] = 0;

						counterSet[CounterType.TotalFilesFound] = 0;
						counterSet[CounterType.TotalInterestingFilesFound] = 0;

						counterSet[CounterType.DotNetNativeImagesFiltered] = 0;
						counterSet[CounterType.DotNetFilesAdded] = 0;
						counterSet[CounterType.DotNetFileHashLookupHits] = 0;
						counterSet[CounterType.DotNetNativeImagesAdded] = 0;
						counterSet[CounterType.DotNetSignedNativeImagesAdded] = 0;
						counterSet[CounterType.DotNetOrphanedNativeImagesReported] = 0;
						counterSet[CounterType.DotNetStaleRecords] = 0;

						return true;
					}
					break;
			}

			return false;
		}

		/// <summary>
		/// Restores a snapshot taken by GetCounters with internal counters included, since the
		/// revision entry and the full entry count are required, together with the running time
		/// saved with it. On failure, counter values are unchanged and totalDurationInSeconds is
		/// left at 0.
		/// </summary>
		public bool _LoadCounters(IReadOnlyDictionary<string, ulong> _counters, ulong totalSeconds)
		{
			ulong revisionCounter = 0;
			var counterSet = new Dictionary<CounterType, ulong>();

			totalDurationInSeconds = 0;
			foreach (var item in _counters)
			{
				// A snapshot without a revision entry keeps revisionCounter at 0, which Migrate
				// rejects.
				if (item.Key == CounterType.InternalCountersRevision.ToString())
				{
					revisionCounter = item.Value;
					break;
				}
			}

			if (!Migrate(revisionCounter, _counters, ref counterSet))
			{
				Log.Logger.Error($"{_moduleName}: Failed to migrate counters from revision {revisionCounter} to revision {CountersRevision}");
				return false;
			}

			// Validate the dataset
			{
				int cnt = Enum.GetValues(typeof(CounterType)).Length;

				// Confirms that migration produced a value for every CounterType member before any
				// counter is overwritten, so a partial snapshot changes nothing.
				if (cnt != counterSet.Count)
				{
					Log.Logger.Error($"{_moduleName}: Invalid dataset size. Expected length: {cnt}, but received length: {counterSet.Count}");
					return false;
				}
			}

			// load the dataset now

			foreach (var item in counterSet)
			{
				PerformanceCounterAdapter? cn = counters[(int)item.Key];
				if (cn == null)
				{
                    Log.Logger.Error($"{_moduleName}: Could not find instance of a counter {item.Key}");
					continue;
                }

				// Stored values, including the start time and the revision, replace the current
				// raw values, so a saved start time carries over into later reports.
				cn.RawValue = (long)item.Value;
			}

			// Set only after a successful load; _GetCounters adds it to the seconds measured since
			// this object was built.
			totalDurationInSeconds = totalSeconds;

			return true;
		}
		/// <summary>
		/// Integer values index the counters array and must match the counter order checked in
		/// validation. In every layout shown, the two Internal members come last.
		/// </summary>
		public enum CounterType
		{
			FileOperations = 0,
			FileScans,
			FileScanErrors,

			FileSightings,
			FileSightingsAcknowledged,
			FileSightingsFailed,
			FileSightingsUnreported,

			FileUploadsCompleted,
			FileUploadsFailed,
			FileUploadsStarted,
			FileUploadTotalBytes,
			FileUploadsPending,

			ScanStarts,
			ScanCompletes,

			UpdateRequests,
			UpdatesCompleted,
			UpdatesFailed,

			PolicyUpdates,

			MetadataUploads,

			ForwarderRestarts,
			ForwarderRestartsDueCriticalError,

			ForwarderAlerts,

			ActionLogCollection,
			ActionSleep,
			ActionWake,

			DriverEventsProcessed,
			DriverEventsDropped,
			DriverEventQueueLength,

			TotalFilesFound,
			TotalInterestingFilesFound,

			DotNetNativeImagesFiltered,
			DotNetFilesAdded,
			DotNetFileHashLookupHits,
			DotNetNativeImagesAdded,
			DotNetSignedNativeImagesAdded,
			DotNetOrphanedNativeImagesReported,
			DotNetStaleRecords,

			InternalTelemetryStartTime,
			InternalCountersRevision,
		}

		/// <summary>
		/// Layout of snapshots tagged revision 1001, used only to check and parse their keys during
		/// migration.
		/// </summary>
		public enum CounterType_rev1001
		{
            FileOperations = 0,
            FileScans,
            FileScanErrors,

            FileSightings,
            FileSightingsAcknowledged,
            FileSightingsFailed,

            FileUploadsCompleted,
            FileUploadsFailed,
            FileUploadsStarted,
            FileUploadTotalBytes,

            ScanStarts,
            ScanCompletes,

            UpdateRequests,
            UpdatesCompleted,
            UpdatesFailed,

            PolicyUpdates,

            MetadataUploads,

            ForwarderRestarts,
            ForwarderRestartsDueCriticalError,

            ForwarderAlerts,

            ActionLogCollection,
            ActionSleep,
            ActionWake,

            InternalTelemetryStartTime,
            InternalCountersRevision,
        }

		/// <summary>
		/// Layout of revision 1002 snapshots, which lack the seven DotNet counters.
		/// </summary>
		public enum CounterType_rev1002
		{
            FileOperations = 0,
            FileScans,
            FileScanErrors,

            FileSightings,
            FileSightingsAcknowledged,
            FileSightingsFailed,
            FileSightingsUnreported,

            FileUploadsCompleted,
            FileUploadsFailed,
            FileUploadsStarted,
            FileUploadTotalBytes,
            FileUploadsPending,

            ScanStarts,
            ScanCompletes,

            UpdateRequests,
            UpdatesCompleted,
            UpdatesFailed,

            PolicyUpdates,

            MetadataUploads,

            ForwarderRestarts,
            ForwarderRestartsDueCriticalError,

            ForwarderAlerts,

            ActionLogCollection,
            ActionSleep,
            ActionWake,

            DriverEventsProcessed,
            DriverEventsDropped,
            DriverEventQueueLength,

            TotalFilesFound,
            TotalInterestingFilesFound,

            InternalTelemetryStartTime,
            InternalCountersRevision,
        }

        /// <summary>
        /// Shared singleton used by the static accessors; only CreateInstance assigns it.
        /// </summary>
        private static PerformanceCounters? _instance = null;
		/// <summary>
		/// Running time carried over from a loaded snapshot, in seconds.
		/// </summary>
		private ulong totalDurationInSeconds = 0;
		/// <summary>
		/// Assigned in the constructor, with one adapter per CounterType member.
		/// </summary>
		private PerformanceCounterAdapter[] counters = null!;
	}
}
