/*
 * Maps each key to a list of values. Add and Remove go through a short-lived Entry struct made by
 * the private indexer, which creates a key's list on the first Add and deletes the key when its
 * last value is removed, so Remove leaves no empty list behind. Data, Values, TryGetValue and Get
 * for a present key hand out the stored lists themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Core;

#pragma warning disable 8604, 8618

public class MultiDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, List<TValue>>>, IReadOnlyCollection<KeyValuePair<TKey, List<TValue>>>
{
    private readonly Dictionary<TKey, List<TValue>> _Data = new Dictionary<TKey, List<TValue>>();

    public Dictionary<TKey, List<TValue>>.ValueCollection Values => _Data.Values;

    public Dictionary<TKey, List<TValue>>.KeyCollection Keys => _Data.Keys;

    public Dictionary<TKey, List<TValue>> Data => _Data;

    public IEnumerator GetEnumerator() => _Data.GetEnumerator();

    IEnumerator<KeyValuePair<TKey, List<TValue>>> IEnumerable<KeyValuePair<TKey, List<TValue>>>.GetEnumerator() => _Data.GetEnumerator();

    /// <summary>
    /// Counts values, not keys: after Add(a,1), Add(a,2) and Add(b,3), Count is 3 while Keys has 2.
    /// It walks every list on each call.
    /// </summary>
    public int Count => Values.Aggregate(0, (sum, x) => sum += x.Count);

    public void Add(TKey key, TValue value) => this[key].Add(value);

    public bool Remove(TKey key, TValue value) => this[key].Remove(value);

    public void RemoveAll(TKey key, Predicate<TValue> p)
    {
        // FindAll copies the matches first, so removing from the list inside the loop does not
        // disturb the enumeration.
        if (_Data.TryGetValue(key, out var list))
            foreach (var value in list.FindAll(p))
                Remove(key, value);
    }

    /// <summary>
    /// For a missing key the empty list is new and not stored, so adding to it does not add to the
    /// dictionary.
    /// </summary>
    public List<TValue> Get(TKey key) => _Data.ContainsKey(key) ? _Data[key] : new List<TValue>();

    public void Clear() => _Data.Clear();
    /// <summary>
    /// Throws KeyNotFoundException for a missing key, and unlike Remove it leaves the key in place
    /// with an empty list.
    /// </summary>
    public void Clear(TKey key) => _Data[key].Clear();

    public bool ContainsKey(TKey key) => _Data.ContainsKey(key);
    public bool TryGetValue(TKey key, out List<TValue> value) => _Data.TryGetValue(key, out value);

    private Entry this[TKey key] => new Entry(this, key);

    private struct Entry : IEnumerable<TValue>
    {
        private readonly MultiDictionary<TKey, TValue> _Dictionary;

        private TKey Key { get; }
        
        internal void Add(TValue value)
        {
            var list = _Dictionary._Data.TryGetValue(Key, out var _list) ? _list : new List<TValue>();
            list.Add(value);
            _Dictionary._Data[Key] = list;
        }
        
        internal bool Remove(TValue value)
        {
            if (!_Dictionary._Data.TryGetValue(Key, out var list))
                return false;

            var removed = list.Remove(value);
            if (list.Count == 0)
                _Dictionary._Data.Remove(Key);

            return removed;
        }

        internal Entry(MultiDictionary<TKey, TValue> dictionary, TKey key)
        {
            _Dictionary = dictionary;
            Key = key;
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            if (_Dictionary._Data.TryGetValue(Key, out var values))
                return values.GetEnumerator();

            return Enumerable.Empty<TValue>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
