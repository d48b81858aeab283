/*
 * Reflection-based object helpers. They set and read members by name, check for null or empty
 * values, and compare objects either by serialized text or by walking member tables recursively.
 * Cloning is passed to Cloner.
 */
using Core.Reflection;
using Core.Serializer;

namespace Core.Ext;

public static class ObjectExt
{
    /// <summary>
    /// GetField finds only public fields, so a missing or non-public field makes this a no-op; a
    /// value of the wrong type throws from SetValue.
    /// </summary>
    public static void TrySetField(this object o, string name, object? value)
    {
        var field = o.GetType().GetField(name);
        field?.SetValue(o, value);
    }

    /// <summary>
    /// Looks the name up in the type's member table. A missing name gives default, and a value of
    /// another type throws InvalidCastException.
    /// </summary>
    public static T GetField<T>(this object o, string name) =>
        o.GetType().GetMemberTable().TryGetValue(name, out var member) ? (T)member.Get(o) : default(T);

    public static string ToStringSafe(this object obj) => obj?.ToString() ?? string.Empty;

    /// <summary>
    /// The checks run in order, so an object that is both an IProperty and a collection is judged
    /// as a property. Any other value, including 0, is not null-or-default.
    /// </summary>
    public static bool IsNullOrDefault(this object o)
    {
        if (o is null)
            return true;
        if (o is IProperty p)
        {
            return p.IsNullOrDefault;
        }

        if (o is System.Collections.ICollection collection)
        {
            return collection.Count == 0;
        }

        if (o is string str)
        {
            return string.IsNullOrEmpty(str);
        }

        return false;
    }


    public static bool SafeEquals(this object a, object b) => a is null
        ? b is null
        : a.Equals(b);

    /// <summary>
    /// Nulls fall back to the default comparer. Otherwise both objects are written as JSON, both
    /// strings are logged, and the texts are compared.
    /// </summary>
    public static bool SerializationCompare<T>(this T obj1, T obj2)
    {
        if (obj1 is null || obj2 is null)
            return EqualityComparer<T>.Default.Equals(obj1, obj2);

        if (ReferenceEquals(obj1, obj2))
            return true;

        var s1 = TextSerializer.WriteToString<IJson, T>(obj1);
        var s2 = TextSerializer.WriteToString<IJson, T>(obj2);
        Log.Write(s1 + " " + s2);

        return s1.Equals(s2);
    }

    public static bool DeepCompare<T>(this T obj1, T obj2)
    {
        //https://stackoverflow.com/a/2393528

        if (ReferenceEquals(obj1, obj2)) return true;
        if ((obj1 is null) || (obj2 is null)) return false;
        // Runtime types must match exactly, so a base instance and a derived instance never
        // compare equal.
        if (obj1.GetType() != obj2.GetType()) return false;

        if (obj1.GetType().IsAtomic())
            return SafeEquals(obj1, obj2);

        var t = obj1.GetType();
        var table1 = t.GetMemberTable();
        var table2 = t.GetMemberTable();

        // Each member value is read from both objects. Values that differ by Equals are compared
        // recursively, unless the member's declared type is atomic.
        foreach (var m in table1)
        {
            var key = m.Key;
            //find the corresponding key in the second object
            if (!table2.TryGetValue(key, out var member2))
                return false;

            var member1 = m.Value;
            var value1 = member1.Get(obj1);
            var value2 = member2.Get(obj2);

            //done compare values
            if (!SafeEquals(value1, value2))
            {
                if (member1.ValueType.IsAtomic() || !DeepCompare(value1, value2))
                    return false;
            }
        };
        return true;
    }

    public static T Clone<T>(this T o, bool deepClone = true) where T : class
    => Cloner.Clone(o, deepClone);
}
