/*
 * Keeps one process-wide registry of property metadata tables, one per type, filled from JSON
 * resources embedded in an assembly. InitMetaData deserializes each matching resource into a
 * MetaTable and passes it to Register, while InitGroupMetadata fills PropertyGroup.Groups from one
 * group definitions file. Lookups walk a type and then its parents, so a type without its own
 * table inherits an ancestor's. The loaders have to run before any lookup, since Get throws for an
 * unregistered type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Core.Ext;
using Core.Misc;
using JetBrains.Annotations;
using Core;
using Core.Serializer.Json;

namespace Core;

public class MetaTable
{
    public Type type;

    /// <summary>
    /// Shared by every caller; registering a second table for the same type replaces the first.
    /// </summary>
    protected static Dictionary<Type, MetaTable> MetaTables = new();
    protected Dictionary<string, PropertyMeta> PropertyMetasByName = new();

    public IEnumerable<PropertyMeta> Entries
    {
        get => PropertyMetasByName.Values;
        // Rebuilds the map from scratch, keyed by each entry's Name; when two entries share a
        // name, the later one is kept.
        set
        {
            PropertyMetasByName.Clear();
            foreach (var m in value)
            {
                PropertyMetasByName[m.Name] = m;
            }
        }
    }

    public PropertyMeta this[string name]
    {
        get => PropertyMetasByName.Get(name);
        set => PropertyMetasByName[name] = value;
    }

    public bool TryGetByName(string name, out PropertyMeta meta)
    {
        return PropertyMetasByName.TryGetValue(name, out meta);
    }

    public static async void InitGroupMetadata(Assembly assembly)
    {
        var resource =
            Resources
            .GetFiles(assembly)
            .Where(f => f.FileName == "GroupDefinitions.json")
            .FirstOrDefault();
        try
        {
            var reader = resource.GetReader();
            var serializer = new JSerializer();
            var groups = serializer.Read<List<PropertyGroup>>(reader);
            foreach (var group in groups)
            {
                // A group whose name is already present is replaced by this one.
                PropertyGroup.Groups[group.Name] = group;
            }
        }
        catch (Exception e)
        {
            Log.Exception(new Exception(
                $"Error while try parsing {resource?.FileName}.", e));
        }
    }

    public static async void InitMetaData(Assembly assembly)
    {
        var metadataResources =
            Resources
            .GetFiles(assembly)
            .Where(f => f.ManifestName.Contains("Metadata") && f.FileName.EndsWith(".json"))
            .Where(f => f.FileName != "GroupDefinitions.json");

        Log.Write($"Loading {metadataResources.Count()} metadata files.");
        
        // Each file is parsed on its own, so a malformed file is logged and the remaining files
        // still load.
        foreach (var resource in metadataResources)
        {
            try
            {
                var reader = resource.GetReader();
                var serializer = new JSerializer();
                Register(serializer.Read<MetaTable>(reader));
            }
            catch (Exception e)
            {
                Log.Exception(new Exception(
                    $"Error while try parsing {resource.FileName}.", e));
            }
        }
    }

    public static MetaTable Get(Type t)
    {
        // Returns the first table met in the order Parents yields types.
        foreach (var parent in t.Parents(includeThis: true))
        {
            if (MetaTables.TryGetValue(parent, out var meta))
            {
                return meta;
            }
        }

        throw new Exception($"No metadata found for type {t}.");
    }

    /// <summary>
    /// Unlike Get(Type), moves on to parent tables when a table exists but lacks the name, and
    /// returns null instead of throwing.
    /// </summary>
    public static PropertyMeta Get(Type t, string propertyName)
    {
        foreach (var parent in t.Parents(includeThis: true))
        {
            var table = MetaTables.Get(parent);
            if (table != null && table.TryGetByName(propertyName, out var meta))
            {
                return meta;
            }
        }

        return null;
    }

    public static void Register(MetaTable table)
    {
        MetaTables[table.type] = table;
    }
}
