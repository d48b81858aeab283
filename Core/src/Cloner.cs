/*
 * Clones objects. The static Cloner uses a new ReflectionCloner for each call, and
 * SerialisationCloner round-trips the object through JSON text. ReflectionCloner walks members
 * recursively and keeps a map from each source object to its clone, so shared references and
 * cycles lead to one clone. It also keeps a list of deferred member assignments that is applied
 * after the walk. Both the map and the list belong to the instance and are cleared at the end of
 * each Clone, so one instance must not run two clones at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Core;
using Core.Ext;
using Core.Generator;
using Core.Reflection;
using Core.Serializer;

namespace Core;

/// <summary>
/// A static interface for object cloning.
/// </summary>
public static class Cloner
{
    public static ICloner DefaultCloner = new ReflectionCloner();

    /// <summary>
    /// Clone the given object. Uses a new ReflectionCloner to do the work.
    /// </summary>
    public static T? Clone<T>(T source, bool deepClone = true) where T : class
    {
        // A fresh instance per call keeps this call's clone map apart from any other.
        var cloner = new ReflectionCloner();
        return cloner.Clone(source, deepClone);
    }
}


/// <summary>
/// Implementation of the ICloner Interface
/// Uses Serialisation to clone
/// </summary>
public class SerialisationCloner : ICloner
{
    public T? Clone<T>(T source, bool deepClone = true) where T : class
    {
        // The deepClone flag is ignored, and the copy holds only what the JSON serializer writes
        // and reads back.
        return Core.Serializer.TextSerializer.Read<IJson, T>(
            Core.Serializer.TextSerializer.WriteToString<IJson, T>(source));
    }
}

public class ReflectionCloner : ICloner
{
    protected Dictionary<object, object> CloneMapper = new();
    protected List<(object, IMember, object)> DeferredAssignments = new();

    public T? Clone<T>(T source, bool deepClone = true) where T : class
    {
        // Deep cloning at the top level copies the object's members. A member value is itself
        // copied only when its member carries the Aggregate attribute; see CloneClassObject.
        var result = (T?)CloneObject(source, null, deepClone);
        ApplyDeferredAssignments();
        CloneMapper.Clear();
        DeferredAssignments.Clear();
        return result;
    }


    /// <summary>
    /// Returns the clone made for source during this run, or source itself when none was made.
    /// </summary>
    protected object? Map(object source)
    {
        if (CloneMapper.TryGetValue(source, out var mapped))
        {
            return mapped;
        }

        return source;
    }

    protected object? CloneObject(object? o, object? target, bool deepClone)
    {
        if (o == null)
        {
            return null;
        }

        var type = o.GetType();

        if (type.IsEnum)
            return o;

        if (type.IsPrimitive)
            return o;

        // The custom clone gets CloneObject as its callback, so nested values go through the same
        // map.
        if (o is ICustomCloneable cloneable)
        {
            return cloneable.Clone(CloneObject, target, deepClone);
        }

        // Writable lists are rebuilt element by element; a read-only IList falls through to the
        // later branches.
        if (o is IList list && !list.IsReadOnly)
        {
            return CloneList(list, target, deepClone);
        }

        if (o is IDictionary idict)
        {
            return CloneDictionary(idict, target, deepClone);
        }

        if (type.IsClass)
        {
            return CloneClassObject(o, target, deepClone);
        }

        // Other structs are values and are returned as they are.
        if (type.IsValueType)
            return o;

        throw new Exception($"No handler found to clone object of type {type.Name}.");
    }

    protected object? CloneClassObject(object o, object? target, bool deepClone)
    {
        // A shallow request returns the same reference, so the clone shares that object.
        if (!deepClone)
        {
            return o;
        }

        // A source seen earlier in this run gets the same clone, so two references to one object
        // stay one object in the copy.
        if (CloneMapper.TryGetValue(o, out var existingClone))
        {
            return existingClone;
        }

        var type = o.GetType();
        var newObject = target == null ? type.CreateInstance<object>() : target;
        // Registered before the members are visited, so a member that points back at o receives
        // newObject instead of recursing forever.
        CloneMapper.Add(o, newObject);

        foreach (var m in type.GetIMembers().Where(m => !m.HasAttribute<SerializerIgnore>()))
        {
            // Without Aggregate, a member value is passed on with deepClone false. For example, a
            // non-aggregate child B of A ends up as the same B in A's clone, while an aggregate
            // child is copied.
            var deepCloneMember = m.Attributes.OfType<Aggregate>().Any();
            var value = m.Get(o);
            // The value the new instance already holds is passed as the target, so a collection or
            // object made by its constructor is filled rather than replaced.
            var currentValue = m.Get(newObject);
            m.Set(newObject, CloneObject(value, currentValue, deepCloneMember));
        }

        return newObject;
    }

    protected void DeferredAssignment(IMember m, object o, object? value)
    {
        // Non-null values are queued and set after the walk through Map; null is set at once.
        if (value != null)
        {
            DeferredAssignments.Add((o, m, value));
        }
        else
        {
            m.Set(o, value);
        }
    }

    protected void ApplyDeferredAssignments()
    {
        foreach (var deferred in DeferredAssignments)
        {
            var o = deferred.Item1;
            var member = deferred.Item2;
            var value = deferred.Item3;
            member.Set(o, Map(value));
        }
    }

    protected ICollection? CloneList(IList source, object? target, bool deepClone)
    {
        var type = source.GetType();
        // A reused target keeps its own items and gets the clones appended; a constructor that
        // adds one item plus a source with two items gives three.
        var newList = (target as IList) ?? type.CreateInstance<IList>();
        
        foreach (var o in source)
        {
            newList.Add(CloneObject(o, null, deepClone));
        }
        
        return newList;
    }

    protected ICollection CloneDictionary(IDictionary source, object? target, bool deepClone)
    {
        var type = source.GetType();
        var newDict = (target as IDictionary) ?? type.CreateInstance<IDictionary>();
        
        foreach (DictionaryEntry item in source)
        {
            // Keys are not cloned and stay the same references; a key already present in a reused
            // target makes Add throw for the standard dictionary types.
            newDict.Add(item.Key, CloneObject(item.Value, null, deepClone));
        }

        return newDict;
    }




}
