/*
 * Builds one value per key on first request, using the supplied constructor, and keeps it until
 * Clear. The class uses no locking.
 */
using System;
using System.Collections.Generic;

namespace Core.Misc;
    
public class Cache<TKey, TValue> where TValue : class
{
    private readonly Func<TKey, TValue> _constructor;
    private readonly Dictionary<TKey, object> _cache = new();

    public Cache(Func<TKey, TValue> constructor)
    {
        _constructor = constructor ?? throw new ArgumentNullException(nameof(constructor));
    }

    public TValue Get(TKey key)
    {
        // A stored null counts as present, so a constructor that returned null is not called again
        // for that key.
        if (_cache.TryGetValue(key, out var tLock))
            return tLock as TValue;
        tLock = _constructor(key);
        _cache[key] = tLock;
        return tLock as TValue;
    }

    public bool ContainsKey(TKey key)
    {
        return _cache.ContainsKey(key);
    }

    public void Clear()
    {
        _cache.Clear();
    }
}
