using System;
using System.Collections.Generic;
using System.Linq;

namespace QuameDor
{
    /// <summary>
    /// String-keyed least-recently-used cache; a list holds keys in use order and the dictionary
    /// maps each key to its value and list node.
    /// </summary>
    public class LruCache<T>
    {
        public LruCache(bool caseSensitive = true)
        {
            // The case-insensitive option also makes two keys differing only in case share one
            // entry.
            _dict = new Dictionary<string, CacheElement>(caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase);
        }

        ~LruCache()
        {
            // Finalizer disposal runs on the finalizer thread at an unspecified time after the
            // last reference is gone.
            _lock?.Dispose();
        }

        /// <summary>
        /// Capacity can only grow; a smaller value is refused and false returned, so existing
        /// entries never exceed it.
        /// </summary>
        public bool SetCapacity(uint capacity)
        {
            if (capacity >= _capacity)
            {
                _capacity = capacity;
                return true;
            }
            else
            {
                return false;
            }
        }

        public uint GetCapacity()
        {
            return _capacity;
        }

        /// <summary>
        /// Lock and Unlock let a caller group several calls passing acquireLock false into one
        /// write-locked section.
        /// </summary>
        public void Lock()
        {
            _lock.EnterWriteLock();
        }

        public void Unlock()
        {
            _lock.ExitWriteLock();
        }

        public bool CachePut(string key, T userValue, bool acquireLock = true)
        {
            CacheElement element = null;

            if (acquireLock)
            {
                // A write lock even for reads, since every access can reorder the use list.
                _lock.EnterWriteLock();
            }

            try
            {
                if (_dict.TryGetValue(key, out element))
                {
                    _list.Remove(element.ListNode);
                    element.ListNode.Value = key; // This should be a no-op (key should be the same as element.Value)
                    element.UserValue = userValue;
                    _list.AddFirst(element.ListNode);
                }
                else
                {
                    // Evicts one tail entry only when exactly full, which holds because capacity
                    // never shrinks below the current count.
                    if (_list.Count == _capacity)
                    {
                        // The dictionary entry goes first, while _list.Last still names the
                        // evicted key.
                        _dict.Remove(_list.Last.Value);
                        _list.RemoveLast();
                    }

                    element = new CacheElement() { ListNode = new LinkedListNode<string>(key), UserValue = userValue };
                    _dict.Add(key, element);
                    _list.AddFirst(element.ListNode);
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (acquireLock)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        // Only update the LRU on gets operations, since a lot more filtering goes on
        public bool CacheGet(string key, out T userValue, bool acquireLock = true)
        {
            bool ret = false;
            CacheElement element = null;
            userValue = default;

            if (acquireLock)
            {
                // Promoting the entry to the head changes the list, so a get takes the write lock
                // too.
                _lock.EnterWriteLock();
            }

            try
            {
                if (_dict.TryGetValue(key, out element))
                {
                    _list.Remove(element.ListNode);
                    _list.AddFirst(element.ListNode);
                    userValue = element.UserValue;
                    ret = true;
                }
            }
            catch { }
            finally
            {
                if (acquireLock)
                {
                    _lock.ExitWriteLock();
                }
            }

            return ret;
        }

        // invalidate a cache entry if we want to force a refresh
        public bool CacheDelete(string key, bool acquireLock = true)
        {
            bool ret = false;
            CacheElement element = null;

            if (acquireLock)
            {
                _lock.EnterWriteLock();
            }

            try
            {
                if (_dict.TryGetValue(key, out element))
                {
                    _dict.Remove(key);
                    _list.Remove(element.ListNode);
                    ret = true;
                }
            }
            catch { }
            finally
            {
                if (acquireLock)
                {
                    _lock.ExitWriteLock();
                }
            }

            return ret;
        }

        // Get a list of events based on a filter and execute an action also during
        // during iteration and execute a purge for stale entries
        public List<(string, byte[])> GetList(
            Func<T, bool> filter,
            Action<T> action,
            Func<T, (string, byte[])> select,
            Func<T, bool>? purgeFilter = null) // the purge filter is applied first
        {
            // With no purge filter nothing is deleted.
            purgeFilter ??= static _ => false;

            var itemList = new List<(string, byte[])>();
            var deleteList = new List<string>();

            try
            {
                // acquire the write lock, we will modify the cache
                _lock.EnterWriteLock();

                // create a filter which selects all items for iterations that meet the selection or purge criteria
                Func<T, bool> tests = val => filter(val) || purgeFilter(val);

                // Lazy enumeration over the dictionary; keys are only collected here, since
                // deleting during the loop would invalidate it.
                var filteredList = _dict.Where(kvp => tests(kvp.Value.UserValue));

                // iterate on the combined filtered list - both selected and purged
                foreach (var kvp in filteredList)
                {
                    T item = kvp.Value.UserValue;

                    // execute actions and selects on filtered list
                    if (filter(item))
                    {
                        // An item both selected and purged still has its action run and is
                        // returned before it is removed.
                        action(item);
                        itemList.Add(select(item));
                    }

                    // track matches from purge list
                    if (purgeFilter(item))
                    {
                        deleteList.Add(kvp.Key);
                    }
                }

                // purge matches from purge list
                foreach (string key in deleteList)
                {
                    // The lock is already held, so the delete must not take it again.
                    CacheDelete(key, false);
                }

                return itemList;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        internal int ListSize => _list.Count;
        internal int DictSize => _dict.Count;

        private class CacheElement
        {
            public T UserValue;
            public LinkedListNode<string> ListNode;
        }

        private Dictionary<string, CacheElement> _dict;
        private LinkedList<string> _list = new LinkedList<string>(); // most recently used at head
        private System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();
        private uint _capacity = 4096;
    }
}
