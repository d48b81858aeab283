/*
 * Groups values under keys, with one reactive CSourceList per key. Connect, GetMulti and Add
 * create a key's list on first use, so a subscriber can connect before any value for that key
 * arrives. Remove leaves the list in place, while the Clear methods drop lists from the map.
 */
using DynamicData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Core.Misc.DynamicData
{
    public class CMultiDictionary<TKey, TValue> : IDisposable
        where TValue : class
    {
        private Dictionary<TKey, CSourceList<TValue>> _Cache = [];

        public IEnumerable<TKey> Keys => _Cache.Keys;

        public IObservable<IChangeSet<TValue>> Connect(TKey key)
        {
            // Creating the list here means a later Add for this key feeds this subscription.
            if (!_Cache.TryGetValue(key, out CSourceList<TValue> source))
            {
                source = new();
                _Cache[key] = source;
            }

            return source.Connect();
        }

        public CSourceList<TValue> GetMulti(TKey key)
        {
            // A null key returns null instead of reaching the dictionary, which throws on a null
            // key.
            if (key == null)
                return null;

            if (_Cache.TryGetValue(key, out CSourceList<TValue> value))
                return value;

            CSourceList<TValue> newCache = new();
            _Cache.Add(key, newCache);
            return newCache;
        }

        public bool ContainsKey(TKey key) => _Cache.ContainsKey(key);

        public void Add(TKey key, TValue value)
        {
            if (!_Cache.TryGetValue(key, out CSourceList<TValue> source))
            {
                source = new();
                _Cache[key] = source;
            }

            source.Add(value);
        }

        public void Remove(TKey key, TValue value)
        {
            if (_Cache.TryGetValue(key, out CSourceList<TValue> source))
            {
                // The emptied list stays under its key, so its subscribers see later adds.
                source.Remove(value);
            }
        }

        public void Clear(TKey key)
        {
            if (_Cache.TryGetValue(key, out CSourceList<TValue> source))
            {
                // The list is only dropped from the map, not disposed. A later Add for this key
                // creates a fresh list, so subscribers of the old list see no further changes.
                _Cache.Remove(key);
            }
        }

        public void Clear()
        {
            _Cache.Clear();
        }

        public void Dispose() => Clear();
    }
}
