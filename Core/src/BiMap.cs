/*
 * Keeps two dictionaries in step so a pair can be looked up from either side: Forward maps each
 * forward key to its reverse key, and Reverse maps back. Add, Remove and UpdateValue change both
 * sides and roll Forward back when the reverse side rejects a change, so values stay unique as
 * well as keys. Reads, enumeration and the non-generic IDictionary and ICollection members all go
 * through Forward; Reverse serves only the reverse-key indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Core;
using Core.Serializer;

namespace Core;

public class BiMap<TForwardKey, TReverseKey> : IDictionary,
                                               ICollection,
                                               IDictionary<TForwardKey, TReverseKey>
{
    private const string DuplicateKeyErrorMessage = "Key already inserted.";

    /// <summary>
    /// One direction of the map. Add, Remove and UpdateValue are internal, so code outside the
    /// assembly can read a side, or clear it, but cannot add or remove single entries on one side.
    /// </summary>
    public class Indexer<Key, Value> : IEnumerable<KeyValuePair<Key, Value>>
    {
        private IDictionary<Key, Value> _dictionary;
        public IDictionary<Key, Value> Dictionary => _dictionary;

        public Indexer()
        {
            _dictionary = new Dictionary<Key, Value>();
        }

        public Indexer(IDictionary<Key, Value> dictionary)
        {
            _dictionary = dictionary;
        }


        public Value this[Key index] {
            get {
                // Any failed lookup, whether a missing key or a null key, is rethrown as a plain
                // Exception naming the key, so callers cannot catch KeyNotFoundException here.
                try {
                    return _dictionary[index];
                }
                // possibly null key?
                catch (Exception) {
                    throw new Exception($"BiMap::Indexer: Key {index} not found.");
                }
            }
        }

        public bool TryGetValue(Key index, out Value value) {
            return _dictionary.TryGetValue(index, out value);
        }

        /// <summary>
        /// Converts by copying, so changes to the result do not reach the map.
        /// </summary>
        public static implicit operator Dictionary<Key, Value>(Indexer<Key, Value> indexer)
        {
            return new Dictionary<Key, Value>(indexer._dictionary);
        }

        internal void Add(Key key, Value value)
        {
            _dictionary.Add(key, value);
        }

        internal bool Remove(Key key)
        {
            return _dictionary.Remove(key);
        }

        internal int Count()
        {
            return _dictionary.Count;
        }

        public void Clear()
        {
            _dictionary.Clear();
        }

        public bool ContainsKey(Key key)
        {
            return _dictionary.ContainsKey(key);
        }

        public ICollection<Key> Keys => _dictionary.Keys;
        public ICollection<Value> Values => _dictionary.Values;

        public Dictionary<Key, Value> ToDictionary()
        {
            return new Dictionary<Key, Value>(_dictionary);
        }

        public IEnumerator<KeyValuePair<Key, Value>> GetEnumerator() => _dictionary.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _dictionary.GetEnumerator();

        internal void UpdateValue(Key t1, Value t2)
        {
            _dictionary[t1] = t2;
        }
    }

    [SerializerIgnore]
    public Indexer<TForwardKey, TReverseKey> Forward { get; private set; } = new();
    [SerializerIgnore]
    public Indexer<TReverseKey, TForwardKey> Reverse { get; private set; } = new();

    public ICollection<TForwardKey> Keys => Forward.Keys;

    public ICollection<TReverseKey> Values => Forward.Values;

    public BiMap() { }

    /// <summary>
    /// Forward wraps the caller's dictionary itself, not a copy, so later Add and Remove calls
    /// change that dictionary too, while Reverse is built as a new one. ToDictionary throws if two
    /// keys share a value, e.g. {a:1, b:1}.
    /// </summary>
    public BiMap(IDictionary<TForwardKey, TReverseKey> oneWayMap)
    {
        Forward = new Indexer<TForwardKey, TReverseKey>(oneWayMap);

        var secondDictionary = oneWayMap.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
        Reverse = new Indexer<TReverseKey, TForwardKey>(secondDictionary);
    }

    public void Add(TForwardKey t1, TReverseKey t2)
    {
        // If the reverse key already exists, the forward entry is removed again before the
        // exception propagates, so the two maps stay in step.
        Forward.Add(t1, t2);
        try {
            Reverse.Add(t2, t1);
        }
        catch {
            Forward.Remove(t1);
            throw;
        }
    }

    /// <summary>
    /// Sets the value for t1, adding the key if it is absent, then rebuilds Reverse from all of
    /// Forward, so the old value disappears from Reverse. If another key already holds the new
    /// value, e.g. {a:1, b:2} with UpdateValue(a, 2), ToDictionary throws. Forward then gets a:1
    /// back, or loses t1 if it was new, and Reverse is left untouched.
    /// </summary>
    public void UpdateValue(TForwardKey t1, TReverseKey t2)
    {
        var hadOld = Forward.TryGetValue(t1, out var old);
        Forward.UpdateValue(t1, t2);

        Dictionary<TReverseKey, TForwardKey> secondDictionary;
        try {
            secondDictionary = Forward.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
        }
        catch {
            if (hadOld)
                Forward.UpdateValue(t1, old);
            else
                Forward.Remove(t1);
            throw;
        }
        Reverse = new Indexer<TReverseKey, TForwardKey>(secondDictionary);
    }

    public void Clear()
    {
        Forward.Clear();
        Reverse.Clear();
    }

    public bool Remove(TForwardKey forwardKey)
    {
        if (!Forward.ContainsKey(forwardKey))
            return false;

        // save value for rollback
        var found = Forward[forwardKey];

        // Removes the forward pair first. If the reverse side has no entry for the value, the
        // forward pair is put back and false is returned.
        if (Forward.Remove(forwardKey))
        {
            if (Reverse.Remove(found))
                return true;
            Forward.Add(forwardKey, found);
        }
        return false;
    }

    public int Count() {
        return Forward.Count();
    }

    public IEnumerator<KeyValuePair<TForwardKey, TReverseKey>> GetEnumerator()
        => Forward.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool ContainsKey(TForwardKey key) => Forward.ContainsKey(key);

    public bool TryGetValue(TForwardKey i, out TReverseKey r) => Forward.TryGetValue(i, out r);

    public TReverseKey this[TForwardKey i] => Forward[i];

    TReverseKey IDictionary<TForwardKey, TReverseKey>.this[TForwardKey i]
    {
        get => Forward[i];
        // Assigning through the generic interface calls Add, so it only inserts new pairs and
        // throws for a key already present.
        set => Add(i, value);
    }

    public TForwardKey this[TReverseKey i] => Reverse[i];

    public void Add(KeyValuePair<TForwardKey, TReverseKey> item) {
        Add(item.Key, item.Value);
    }

    /// <summary>
    /// Uses LINQ Contains over Forward's pairs, so it matches key and value together by a linear
    /// scan.
    /// </summary>
    public bool Contains(KeyValuePair<TForwardKey, TReverseKey> item) => Forward.Contains(item);

    /// <summary>
    /// Removes by key alone; the pair's value is not compared.
    /// </summary>
    public bool Remove(KeyValuePair<TForwardKey, TReverseKey> item)

        => Remove(item.Key);

    public void CopyTo(KeyValuePair<TForwardKey, TReverseKey>[] array, int arrayIndex) {
        throw new Exception();
    }


    // IDictionary

    public void Add(object key, object value) {
        Add((TForwardKey)key, (TReverseKey)value);
    }

    public bool Contains(object key) => ((IDictionary)Forward.Dictionary).Contains(key);

    IDictionaryEnumerator IDictionary.GetEnumerator() => ((IDictionary)Forward.Dictionary).GetEnumerator();

    public void Remove(object key) {
        Remove((TForwardKey)key);
    }


    // ICollection

    public void CopyTo(Array array, int index) {
        ((IDictionary)Forward.Dictionary).CopyTo(array, index);
    }

    ICollection IDictionary.Keys => ((IDictionary)Forward.Dictionary).Keys;

    ICollection IDictionary.Values => ((IDictionary)Forward.Dictionary).Values;

    /// <summary>
    /// Both explicit Count properties read Forward, which holds as many pairs as Reverse.
    /// </summary>
    int ICollection.Count => Forward.Dictionary.Count;

    int ICollection<KeyValuePair<TForwardKey, TReverseKey>>.Count => Forward.Keys.Count;

    public bool IsSynchronized => ((IDictionary)Forward.Dictionary).IsSynchronized;

    public object SyncRoot => ((IDictionary)Forward.Dictionary).SyncRoot;

    public bool IsFixedSize => ((IDictionary)Forward.Dictionary).IsFixedSize;

    public bool IsReadOnly => ((IDictionary)Forward.Dictionary).IsReadOnly;

    public object this[object key] { get => ((IDictionary)Forward.Dictionary)[key];
        // Calls UpdateValue, so unlike the generic setter it replaces an existing value.
        set => UpdateValue((TForwardKey)key, (TReverseKey)value);
    }
}
