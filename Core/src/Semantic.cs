using System;
using System.Collections.Generic;
using System.Linq;
using Core.Serializer;
using Core.Serializer.Json;

namespace Core;

/// <summary>
/// Attribute that maps unsigned integer values to SemanticDescription entries;
/// Property&lt;T&gt;.ToString converts its value to uint and shows the matching entry's Name. It
/// serializes as its bare dictionary through ISerializeAsValue.
/// </summary>
public class Semantic : Attribute, ISerializeAsValue<Dictionary<UInt32, SemanticDescription>>
{
    object ISerializeAsValue.Value
    {
        get => Entries;
        // A value that is not this dictionary type fails the cast.
        set => Set((Dictionary<uint, SemanticDescription>)value);
    }

    Type ISerializeAsValue.GetSerializeType()
    {
        return typeof(Dictionary<UInt32, SemanticDescription>);
    }

    public Dictionary<uint, SemanticDescription> Entries = new Dictionary<uint, SemanticDescription>();

    public Semantic()
        : this(null)
    {
    }

    public Semantic(IEnumerable<KeyValuePair<uint, SemanticDescription>> entries = null)
    {
        Set(entries);
    }

    /// <summary>
    /// A null sequence leaves the current entries untouched; otherwise they are replaced, and a
    /// repeated key in the input throws from Dictionary.Add.
    /// </summary>
    public void Set(IEnumerable<KeyValuePair<uint, SemanticDescription>> entries)
    {
        if (entries != null)
        {
            Entries.Clear();
            foreach (var pair in entries)
            {
                Entries.Add(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>
    /// Throws on an existing key, unlike the indexer setter, which overwrites.
    /// </summary>
    public void Add(UInt32 enumValue, SemanticDescription entry)
    {
        Entries.Add(enumValue, entry);
    }

    [SerializerIgnore] public ICollection<UInt32> Keys => Entries.Keys;

    [SerializerIgnore] public ICollection<SemanticDescription> Values => Entries.Values;

    [SerializerIgnore] public int Count => Entries.Count();

    public bool ContainsKey(uint key)
    {
        return Entries.ContainsKey(key);
    }

    public SemanticDescription this[uint key]
    {
        get => Entries[key];
        set => Entries[key] = value;
    }

    public bool TryGetValue(uint key, out SemanticDescription value)
    {
        return Entries.TryGetValue(key, out value);
    }

    public void Clear()
    {
        Entries.Clear();
    }
}
