/*
 * A mutable map from unsigned-number keys to names that is filled at run time.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Core.Misc;

public class DynamicEnum<T> where T: IUnsignedNumber<T>
{
    
    public Dictionary<T, String> Entries { 
        get => EnumMap;
        // Copies the entries into the existing map instead of replacing it, so a dictionary
        // obtained earlier from the getter sees the new contents.
        set
        {
            EnumMap.Clear();
            foreach (var e in value)
                EnumMap.Add(e.Key, e.Value);
        }
    }
    
    protected Dictionary<T, String> EnumMap = new Dictionary<T, String>();

    public String this[T key]
    {
        get => EnumMap[key];
        // The indexer adds or overwrites a key, whereas Add throws when the key already exists.
        set => EnumMap[key] = value;
    }
    
    public void Add(T key, String value)
    {
        EnumMap.Add(key, value);
    }

    public void Clear()
    {
        EnumMap.Clear();
    }

    public bool ContainsKey(T key)
    {
        return EnumMap.ContainsKey(key);
    }
    
    public bool TryGetValue(T key, out string value)
    {
        return EnumMap.TryGetValue(key, out value);
    }
    
}
