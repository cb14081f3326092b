/*
 * Caches values in a dictionary of CacheItems under the single string that GetByKey builds from a
 * key array. Each member except Count locks the dictionary before touching it. Adding under a key
 * already present replaces the old item, which resets its creation and access times. Expired items
 * stay in the dictionary, and the indexer still returns them, until CheckExpired removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXNETRO.Library.BLL
{
    internal class HashContainer : ContainerTemplate
    {
        /// <summary>
        /// Keys match without regard to case, so "Abc" and "ABC" refer to the same entry.
        /// </summary>
        private Dictionary<string, CacheItem> m_cacheContainer = new Dictionary<string, CacheItem>(StringComparer.InvariantCultureIgnoreCase);

        public override void Add(object value, params string[] keys)
        {
            lock (m_cacheContainer)
            {
                string _keys = GetByKey(keys);

                // The old entry is removed first because Dictionary.Add throws on a duplicate key.
                if (m_cacheContainer.ContainsKey(_keys))
                {
                    m_cacheContainer.Remove(_keys);
                }

                // Both windows are zero here, so this item never expires and leaves only through
                // Remove or Clear.
                CacheItem _cache_item = new CacheItem(_keys, value, TimeSpan.Zero);

                m_cacheContainer.Add(_keys, _cache_item);
            }
        }

        public override void Add(object value, TimeSpan updated_by_access_time, params string[] keys)
        {
            lock (m_cacheContainer)
            {
                string _keys = GetByKey(keys);

                if (m_cacheContainer.ContainsKey(_keys))
                {
                    m_cacheContainer.Remove(_keys);
                }

                var _cache_item = new CacheItem(_keys, value, updated_by_access_time);

                m_cacheContainer.Add(_keys, _cache_item);
            }
        }

        public override void Add(object value, TimeSpan updated_by_access_time, TimeSpan absolute_expiration_time, params string[] keys)
        {
            lock (m_cacheContainer)
            {
                string _keys = GetByKey(keys);

                if (m_cacheContainer.ContainsKey(_keys))
                {
                    m_cacheContainer.Remove(_keys);
                }

                var _cache_item = new CacheItem(_keys, value, updated_by_access_time, absolute_expiration_time);

                m_cacheContainer.Add(_keys, _cache_item);
            }
        }
        public override void Remove(params string[] keys)
        {
            lock (m_cacheContainer)
            {
                // Removing a key that is absent does nothing and does not throw.
                m_cacheContainer.Remove(GetByKey(keys));
            }
        }
        public override void CheckExpired()
        {
            lock (m_cacheContainer)
            {
                // The query is lazy; ToArray below copies the matches before any removal, since
                // changing the dictionary while enumerating it would throw.
                var _expireds = from cache in m_cacheContainer where cache.Value.Expired select cache;

                foreach (var data in _expireds.ToArray())
                {
                    m_cacheContainer.Remove(data.Key);
                }
            }
        }
        /// <summary>
        /// Reads take the same lock as the writes, so they never see the Dictionary mid-change.
        /// </summary>
        public override bool ContainsKey(params string[] keys)
        {
            lock (m_cacheContainer)
            {
                return m_cacheContainer.ContainsKey(GetByKey(keys));
            }
        }
        public override void Clear()
        {
            lock (m_cacheContainer)
            {
                m_cacheContainer.Clear();
            }
        }
        public override void Clear(string prefix)
        {
            lock (m_cacheContainer)
            {
                // StartsWith ignores case, as the key comparer does.
                foreach (var data in (from k in m_cacheContainer where k.Key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase) select k).ToArray())
                {
                    m_cacheContainer.Remove(data.Key);
                }
            }
        }

        public override object this[params string[] keys]
        {
            get
            {
                CacheItem _cache;

                lock (m_cacheContainer)
                {
                    // A missing key and a stored null value both come back as null.
                    if (!m_cacheContainer.TryGetValue(GetByKey(keys), out _cache))
                    {
                        return null;
                    }
                }

                // This read happens outside the lock and restarts the item's sliding window, so
                // every lookup keeps the item alive.
                return _cache.Value;
            }
        }

        public override int Count
        {
            // Read without the lock, and the count includes expired items that CheckExpired has
            // not yet removed.
            get { return m_cacheContainer.Count; }
        }
    }
}
