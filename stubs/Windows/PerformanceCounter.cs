// Stand-in for Windows performance counters (System.Diagnostics.PerformanceCounter package).
// A category and its counter names are kept across runs in the registry stand-in under
// SYSTEM\CurrentControlSet\Services\<category>\Performance; counter values live in this process.
using Microsoft.Win32;

namespace System.Diagnostics
{
    public enum PerformanceCounterType
    {
        NumberOfItems64 = 65792,
    }

    public enum PerformanceCounterCategoryType
    {
        SingleInstance = 0,
    }

    public class CounterCreationData
    {
        public string CounterName { get; set; } = "";
        public string CounterHelp { get; set; } = "";
        public PerformanceCounterType CounterType { get; set; }
    }

    public class CounterCreationDataCollection : List<CounterCreationData>
    {
    }

    public sealed class PerformanceCounterCategory
    {
        private const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services\\";
        private const string CountersValue = "Counter Names";
        private readonly string _categoryName;

        public PerformanceCounterCategory(string categoryName)
        {
            _categoryName = categoryName;
        }

        /// <summary>
        /// A null or empty category name is not rejected here, unlike the library, which throws
        /// ArgumentNullException or ArgumentException.
        /// </summary>
        public static bool Exists(string categoryName) => CounterNames(categoryName) != null;

        /// <summary>
        /// Only the counter names are stored here. categoryHelp is kept, but categoryType and each
        /// counter's help and type are ignored, whereas Windows registers them with the category.
        /// </summary>
        public static PerformanceCounterCategory Create(string categoryName, string categoryHelp,
            PerformanceCounterCategoryType categoryType, CounterCreationDataCollection counterData)
        {
            if (Exists(categoryName))
            {
                throw new InvalidOperationException($"Category {categoryName} already exists.");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesKey + categoryName + "\\Performance"))
            {
                key.SetValue("Help", categoryHelp, RegistryValueKind.String);
                key.SetValue(CountersValue, counterData.Select(c => c.CounterName).ToArray(), RegistryValueKind.MultiString);
            }
            return new PerformanceCounterCategory(categoryName);
        }

        /// <summary>
        /// Only the Counter Names value is removed, so the key and its Help value stay behind.
        /// Exists turns false because CounterNames then finds no list. Windows removes the
        /// category's registration entirely.
        /// </summary>
        public static void Delete(string categoryName)
        {
            if (!Exists(categoryName))
            {
                throw new InvalidOperationException($"Category {categoryName} does not exist.");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesKey + categoryName + "\\Performance"))
            {
                key.DeleteValue(CountersValue, false);
            }
            PerformanceCounter.Forget(categoryName);
        }

        public PerformanceCounter[] GetCounters()
        {
            var names = CounterNames(_categoryName) ?? throw new InvalidOperationException($"Category {_categoryName} does not exist.");
            return names.Select(n => new PerformanceCounter(_categoryName, n, true)).ToArray();
        }

        internal static string[] CounterNames(string categoryName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + categoryName + "\\Performance"))
            {
                return key?.GetValue(CountersValue) as string[];
            }
        }
    }

    public sealed class PerformanceCounter : IDisposable
    {
        private sealed class Cell
        {
            public long Value;
        }

        // Values shared by every counter object of this process, keyed "category\counter".
        private static readonly Dictionary<string, Cell> _cells = new(StringComparer.OrdinalIgnoreCase);
        private readonly Cell _cell;
        private readonly bool _readOnly;

        public string CounterName { get; }

        public PerformanceCounter(string categoryName, string counterName, bool readOnly)
        {
            var names = PerformanceCounterCategory.CounterNames(categoryName)
                ?? throw new InvalidOperationException($"Category {categoryName} does not exist.");
            if (!names.Contains(counterName, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Counter {counterName} does not exist in category {categoryName}.");
            }
            CounterName = counterName;
            _readOnly = readOnly;
            lock (_cells)
            {
                var id = categoryName + "\\" + counterName;
                if (!_cells.TryGetValue(id, out _cell))
                {
                    _cell = new Cell();
                    _cells[id] = _cell;
                }
            }
        }

        public long RawValue
        {
            get => Interlocked.Read(ref _cell.Value);
            set
            {
                CheckWritable();
                Interlocked.Exchange(ref _cell.Value, value);
            }
        }

        public long IncrementBy(long value)
        {
            CheckWritable();
            return Interlocked.Add(ref _cell.Value, value);
        }

        // Values live in the process, not behind a handle: there is nothing to release.
        public void Dispose()
        {
        }

        internal static void Forget(string categoryName)
        {
            lock (_cells)
            {
                foreach (var id in _cells.Keys.Where(k => k.StartsWith(categoryName + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    _cells.Remove(id);
                }
            }
        }

        private void CheckWritable()
        {
            if (_readOnly)
            {
                throw new InvalidOperationException($"Counter {CounterName} is read-only.");
            }
        }
    }
}
