/*
 * Counts one value either through a system PerformanceCounter or in a 64-bit field inside this
 * process. The constructor used decides which one, and that choice holds for the object's
 * lifetime. Every read and write then goes to that same backing.
 */
using System.Diagnostics;
using System.Threading;

namespace MivoRia
{
    /// <summary>
    /// One counter, either a system performance counter or, when the system category cannot be
    /// used, a value held in this process.
    /// </summary>
    public class PerformanceCounterAdapter
    {
        /// <summary>
        /// Null when the object was built from a name alone. Then RawValue, Increment and
        /// IncrementBy all work on _value.
        /// </summary>
        private readonly PerformanceCounter? _counter;
        /// <summary>
        /// Only touched through Interlocked calls, so increments from several threads are not lost.
        /// </summary>
        private long _value;

        public string CounterName { get; }

        public PerformanceCounterAdapter(string counterName)
        {
            CounterName = counterName;
        }

        public PerformanceCounterAdapter(PerformanceCounter counter)
        {
            _counter = counter;
            CounterName = counter.CounterName;
        }

        public long RawValue
        {
            // Interlocked.Read makes the 64-bit read atomic even in a 32-bit process.
            get => _counter?.RawValue ?? Interlocked.Read(ref _value);
            set
            {
                if (_counter is null)
                {
                    Interlocked.Exchange(ref _value, value);
                }
                else
                {
                    _counter.RawValue = value;
                }
            }
        }

        public long Increment() => IncrementBy(1);

        /// <summary>
        /// Returns the value after adding, with either backing. For example, at 5, IncrementBy(3)
        /// returns 8.
        /// </summary>
        public long IncrementBy(long value) =>
            _counter?.IncrementBy(value) ?? Interlocked.Add(ref _value, value);
    }
}
