using System.Threading;

namespace QuameDor
{
    /// <summary>
    /// Thread-safe reference counts per path; a path stays in the map only while its count is above
    /// zero.
    /// </summary>
    public class PathTracker
    {
        /// <summary>
        /// Increments the reference count for a given file path.
        /// </summary>
        /// <param name="path">The full file path to track.</param>
        /// <returns>The new reference count.</returns>
        public int AddReference(string path)
        {
            // A write lock even when the entry exists, so a concurrent RemoveReference cannot drop
            // the entry between lookup and increment.
            _mapLock.EnterWriteLock();
            try
            {
                if (!_counterMap.TryGetValue(path, out var counter))
                {
                    counter = new CounterEntry();
                    // Keys compare case-sensitively, so two spellings of one path are counted
                    // apart.
                    _counterMap[path] = counter;
                }

                return counter.AddReference();
            }
            finally
            {
                _mapLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Decrements the reference count for a given file path.
        /// If the count reaches 0, removes the entry entirely.
        /// </summary>
        /// <param name="path">The full file path to untrack.</param>
        /// <returns>The new reference count (0 if removed).</returns>
        public int RemoveReference(string path)
        {
            _mapLock.EnterWriteLock();
            try
            {
                if (_counterMap.TryGetValue(path, out var counter))
                {
                    int refCount = counter.RemoveReference();
                    if (refCount == 0)
                    {
                        // Removed at zero, so the next AddReference starts again at 1 and the
                        // caller treats it as the first reference.
                        _counterMap.Remove(path);
                    }

                    return refCount;
                }
                // An untracked path returns 0 and is left out of the map; it never goes negative
                // this way.
                return 0;
            }
            finally
            {
                _mapLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Gets the current reference count for a file path.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <returns>The reference count (0 if not tracked).</returns>
        public int GetReferenceCount(string path)
        {
            _mapLock.EnterReadLock();
            try
            {
                return _counterMap.TryGetValue(path, out var counter) ? counter.RefCount : 0;
            }
            finally
            {
                _mapLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets the number of distinct paths currently tracked.
        /// </summary>
        public int Size
        {
            get
            {
                _mapLock.EnterReadLock();
                try
                {
                    return _counterMap.Count;
                }
                finally
                {
                    _mapLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Releases the resources used by the PathTracker.
        /// </summary>
        public void Dispose()
        {
            // There is no IDisposable here, so this runs only when called directly.
            _mapLock?.Dispose();
        }

        private class CounterEntry
        {
            private int _refCount = 0;

            public int RefCount => _refCount;

            public int AddReference()
            {
                // Interlocked on top of the map lock; every shown caller already holds the write
                // lock.
                return Interlocked.Increment(ref _refCount);
            }

            public int RemoveReference()
            {
                return Interlocked.Decrement(ref _refCount);
            }
        }

        private readonly ReaderWriterLockSlim _mapLock = new();
        private readonly Dictionary<string, CounterEntry> _counterMap = [];
    }
}
