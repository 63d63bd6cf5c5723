/*
 * Wraps a List<T> so that every read and write holds one private lock, which lets several threads
 * share the list. Enumeration walks a copy taken under that lock, so adds or removes made during a
 * loop do not affect it. Each call holds the lock for all its work, so AddRange and RemoveAll
 * apply as one step. A sequence of calls, such as Count followed by the indexer, is not atomic as
 * a whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualaLio.UCCUtilities
{
    internal class ConcurrentList<T> : IList<T>
    {
        //The embedded List
        private List<T> _List;
        //Object used to sync access
        private readonly object _SyncRoot = new object();
        public ConcurrentList()
        {
            _List = new List<T>();
        }
        public T this[int index]
        {
            get
            {
                lock (_SyncRoot)
                    return _List[index];
            }
            set
            {
                lock (_SyncRoot)
                    _List[index] = value;
            }

        }
        public int Count
        {
            get
            {
                lock (_SyncRoot)
                    return _List.Count();
            }
        }
        public bool IsReadOnly
        {
            get { return false; }
        }
        public void Add(T item)
        {
            lock (_SyncRoot)
                _List.Add(item);
        }
        public void AddRange(T[] items)
        {
            lock (_SyncRoot)
            {
                foreach (T item in items)
                {
                    _List.Add(item);
                }
            }
        }
        public void Clear()
        {
            lock (_SyncRoot)
                _List.Clear();
        }
        public bool Contains(T item)
        {
            lock (_SyncRoot)
                return _List.Contains(item);
        }
        public List<T> Clone()
        {
            lock (_SyncRoot)
                return new List<T>(_List);
        }
        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_SyncRoot)
            {
                _List.CopyTo(array, arrayIndex);
            }
        }
        //Enumerate a clone of the list. Otherwise, we could have problems if the list is modified while we are looping
        public IEnumerator<T> GetEnumerator()
        {
            return Clone().GetEnumerator();
        }
        public int IndexOf(T item)
        {
            lock (_SyncRoot)
                return _List.IndexOf(item);
        }
        public void Insert(int index, T item)
        {
            // A negative index or a null item is dropped without any error. An index past Count
            // still throws from List.Insert.
            if (index >= 0 && item != null)
            {
                lock (_SyncRoot)
                    _List.Insert(index, item);
            }
        }
        public bool Remove(T item)
        {
            lock (_SyncRoot)
                return _List.Remove(item);
        }
        public void RemoveAll(T[] items)
        {
            lock (_SyncRoot)
            {
                // Each entry removes only the first match. For example, the list [a, a] with items
                // [a] ends as [a].
                foreach (T item in items)
                {
                    _List.Remove(item);
                }
            }
        }
        public void RemoveAt(int index)
        {
            lock (_SyncRoot)
                _List.RemoveAt(index);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Clone().GetEnumerator();
        }
    }
}
