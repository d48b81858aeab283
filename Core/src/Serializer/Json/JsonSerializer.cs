/*
 * Holds the per-type handlers that a JSerializer uses to turn values into Newtonsoft JSON tokens
 * and back, plus a few small supporting types. Each handler lists the types it covers in
 * HandledTypes and works directly on the serializer's Reader and Writer. On read, a handler checks
 * the current token, consumes the value and leaves the reader on the token that follows, so the
 * next ReadObject call starts in the right place. Array, list, dictionary and object handlers
 * recurse through ReadObject and WriteObject, passing the element or member type as the declared
 * type. ObjectHandler writes a "$type" property when the runtime type differs from the declared
 * type, and on read it checks that the named type fits the declared one.
 */
using Core.Reflection;
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using Core.Ext;
using Core.Misc.DynamicData;
using DynamicData;
using Newtonsoft.Json;
using IPAddress = System.Net.IPAddress;

namespace Core.Serializer.Json;

public class CustomHandlerAttribute : Attribute
{
    public Type Type;

    public CustomHandlerAttribute(Type type)
    {
        Type = type;
    }
}

#region Handlers
/// <summary>
/// Serializes Type values as their PrettyName string and turns that string back into a Type with
/// TypeFromPretty, so the input must be a JSON string token.
/// </summary>
class TypeHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(Type) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.String);
        // The string is taken from Reader.Value before s.Read() advances, because Value changes
        // with the current token.
        var r = (s.Reader.Value as string).TypeFromPretty();
        s.Read();
        return r;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var t = (Type)o;
        s.Writer.WriteValue(t.PrettyName());
    }
}

/// <summary>
/// Writes an ISerializeAsValue only as its inner Value, and on read wraps the inner value in a new
/// instance of the declared type.
/// </summary>
public class ISerializeAsValueHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(ISerializeAsValue) };

    public object? Read(JSerializer s, Type declaredType)
    {
        // Finds ISerializeAsValue<T> among the types returned by Parents() to learn T; if none
        // matches, actualType is null and the next line throws.
        var actualType = declaredType.Parents().Where(x => x.IsGenericType
                                                           && x.GetGenericTypeDefinition() == typeof(ISerializeAsValue<>))
            .FirstOrDefault();
        var value = s.ReadObject(actualType.GetGenericArguments()[0]);
        // Needs a declared type that CreateInstance can construct, because the wrapper is built
        // empty and Value is assigned afterwards.
        var val = declaredType.CreateInstance<ISerializeAsValue>();
        val.Value = value;
        return val;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var val = (ISerializeAsValue)o;
        s.WriteObject(val.GetSerializeType(), val.Value);
    }
}

/// <summary>
/// Writes an enum as its member name when one exists and otherwise as its numeric underlying value;
/// reads either form back.
/// </summary>
public class EnumHandler : IJSerializerHandler
{
    List<Type> IJSerializerHandler.HandledTypes => new List<Type> { typeof(Enum) };

    public object? Read(JSerializer s, Type declaredType)
    {
        // Newtonsoft reports JSON integers as long, and Enum.Parse also accepts comma-separated
        // names; any other token kind yields null, after the reader has already advanced.
        var i = s.Reader.Value;
        s.Read();
        switch (i)
        {
            case long:
                return Enum.ToObject(declaredType, (long)i);
            case string ss:
                return Enum.Parse(declaredType, ss);
        }

        return null;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        // GetName returns null for values that match no single member: for an enum {A=1, B=2}, the
        // value 2 is written as "B", while 3 is written as the number 3.
        if (Enum.GetName(declaredType, o) == null)
        {
            var uType = Enum.GetUnderlyingType(declaredType);
            var underlyingValue = Convert.ChangeType(o, uType);
            s.Writer.WriteValue(underlyingValue);
        }
        else
        {
            s.Writer.WriteValue(Enum.GetName(declaredType, o));
        }
    }
}

/// <summary>
/// Version values travel as strings such as "1.2.3".
/// </summary>
public class VersionHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(Version) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.String);
        if (Version.TryParse((string)s.Reader.Value!, out var v))
        {
            s.Read();
            return v;
        }

        // Throws before advancing, so the reader is still on the string that failed to parse.
        throw new Exception($"Could not parse version from string '{s.Reader.Value}'");
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        s.Writer.WriteValue((o as Version)?.ToString());
    }
}

/// <summary>
/// Addresses travel in IPAddress text form; IPAddress.Parse throws a FormatException on malformed
/// text.
/// </summary>
public class IPAddressHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(IPAddress) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.String);
        var ip = IPAddress.Parse((string)s.Reader.Value!);
        s.Read();
        return ip;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var ip = o as IPAddress;
        s.Writer.WriteValue(ip!.ToString());
    }
}

/// <summary>
/// An endpoint is written as "address:port" and parsed back with the ToIPEndPoint extension.
/// </summary>
public class IPEndPointHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(IPEndPoint) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.String);
        var ip = ((string)s.Reader.Value!).ToIPEndPoint();
        s.Read();
        return ip;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var ip = o as IPEndPoint;
        s.Writer.WriteValue($"{ip!.Address}:{ip.Port}");
    }
}

/// <summary>
/// Instance is created lazily on first access. Read collects elements into a List&lt;T&gt; because
/// the length is only known at EndArray, then copies them into an array of exactly that size.
/// </summary>
class ArrayHandler : IJSerializerHandler
{
    private static ArrayHandler _Instance;

    public static ArrayHandler Instance
    {
        get { return _Instance ?? (_Instance = new ArrayHandler()); }
    }

    public List<Type> HandledTypes => new List<Type> { typeof(Array) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.StartArray);
        s.Read();
        var elemType = declaredType.GetElementType()!;
        var list = typeof(List<>)
            .MakeGenericType(elemType)
            .CreateInstance<IList>();

        while (s.Reader.TokenType != JsonToken.EndArray)
        {
            list.Add(s.ReadObject(elemType));
        }

        // Steps past EndArray so the caller continues with the token after the array.
        s.Reader.Read();

        // Three collected elements produce a new T[3], which CopyTo fills from index 0.
        var arr = declaredType.CreateInstance<Array>(list.Count);
        list.CopyTo(arr, 0);
        return arr;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var arr = (Array)o;
        s.Writer.WriteStartArray();
        var elemType = declaredType.GetElementType()!;
        foreach (var i in arr)
        {
            s.WriteObject(elemType, i);
        }

        s.Writer.WriteEndArray();
    }
}

/// <summary>
/// Handles generic list-like types, so a JSON array is read into a concrete list whose element type
/// is the first generic argument.
/// </summary>
class IListHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type>
    {
        typeof(CSourceList<>),
        typeof(CSourceCache<,>),
        typeof(IEnumerable<>),
        typeof(Collection<>),
        typeof(ICollection<>),
        typeof(List<>),
        typeof(IList<>)
    };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.StartArray);
        s.Read();

        // Interfaces cannot be instantiated, so for example IEnumerable<int> is swapped for
        // List<int>; concrete types such as Collection<T> are created directly and need a
        // parameterless constructor and IList support.
        if (declaredType.IsGenericType && declaredType.IsInterface)
        {
            var elemType = declaredType.GetGenericElementType()!;
            declaredType = typeof(List<>).MakeGenericType(elemType);
        }

        var list = (IList?)Activator.CreateInstance(declaredType);
        var elemType2 = declaredType.GetGenericArguments().FirstOrDefault()!;
        while (s.Reader.TokenType != JsonToken.EndArray)
        {
            list!.Add(s.ReadObject(elemType2));
        }

        s.Reader.Read();
        return list;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        // Write takes the element type from the runtime type rather than the declared type, and
        // enumerates through the non-generic ICollection.
        var elemType = o.GetType().GetGenericElementType()!;
        s.Writer.WriteStartArray();
        foreach (var i in (ICollection)o)
        {
            s.WriteObject(elemType, i);
        }

        s.Writer.WriteEndArray();
    }
}

/// <summary>
/// Maps dictionaries to JSON objects, where each property name is a key and each property value is
/// the matching value.
/// </summary>
class DictionaryHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(IDictionary), typeof(Dictionary<,>), typeof(IDictionary<,>) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.StartObject);
        // IDictionary<K,V> becomes Dictionary<K,V>, and the non-generic IDictionary becomes
        // Dictionary<string, object>.
        if (declaredType.IsInterface)
        {
            declaredType = declaredType.IsGenericType
                ? typeof(Dictionary<,>).MakeGenericType(declaredType.GetGenericArguments())
                : typeof(Dictionary<string, object>);
        }

        var t = declaredType.GetGenericArguments();
        var keyType = t[0]!;
        var valueType = t[1];
        var dict = (IDictionary)Activator.CreateInstance(declaredType)!;

        s.Read();
        while (s.Reader.TokenType != JsonToken.EndObject)
        {
            // The PropertyName token goes to ReadObject with the key type, so how the key converts
            // depends on that type's reader; the value is read right after it.
            s.ExpectToken(JsonToken.PropertyName);
            var key = s.ReadObject(keyType);
            var val = s.ReadObject(valueType);
            // IDictionary.Add throws on a duplicate key, so a repeated property name stops the
            // read.
            dict.Add(key, val);
        }

        s.Read();
        return dict;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var dict = (IDictionary)o;
        var t = dict.GetType().GetGenericArguments();
        s.Writer.WriteStartObject();
        foreach (DictionaryEntry kvp in dict)
        {
            // Keys are written with ToString, and values with the dictionary's runtime value type
            // argument.
            s.Writer.WritePropertyName(kvp.Key.ToString());
            s.WriteObject(t[1], kvp.Value);
        }

        s.Writer.WriteEndObject();
    }
}

/// <summary>
/// Serializes any other object member by member, using the member table of its actual type.
/// </summary>
class ObjectHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(Object) };

    /// <summary>
    /// Consumes StartObject and, if TryReadProperty finds "$type" straight after it, uses that type
    /// instead of the declared one; a null type or one not assignable to the declared type throws.
    /// </summary>
    public static Type ParseStartWithBaseType(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.StartObject);
        s.Read();
        var actualType = declaredType;
        if (s.TryReadProperty(typeof(Type), "$type", out var o))
        {
            actualType = (Type)o;
            if (actualType == null || !declaredType.IsAssignableFrom(actualType))
            {
                throw new Exception($"Type '{actualType?.PrettyName()}' is not assignable to '{declaredType.PrettyName()}'");
            }
        }

        return actualType;
    }

    public object? Read(JSerializer s, Type declaredType)
    {
        object? o = null;
        Type? actualType = null;
        try
        {
            actualType = ParseStartWithBaseType(s, declaredType);
            // The instance is created before any member is read, so members absent from the JSON
            // keep the values the constructor gave them.
            o = actualType.CreateInstance<object>();

            var mt = actualType.GetMemberTable();

            while (s.Reader.TokenType != JsonToken.EndObject)
            {
                var propName = string.Empty;
                try
                {
                    s.ExpectToken(JsonToken.PropertyName);
                    propName = s.Reader.Value as string;
                    var prop = mt[propName]!;
                    s.Read();

                    //If its a IProperty, move to the value
                    if (typeof(IProperty).IsAssignableFrom(prop.ValueType))
                    {
                        // The member is not replaced: its existing IProperty receives the value,
                        // so the constructor must already have filled it in.
                        var prop2 = prop.Get(o) as IProperty;
                        prop2!.Value = s.ReadObject(prop2.ValueType);
                    }
                    else
                    {
                        prop.Set(o, s.ReadObject(prop.ValueType));
                    }
                }
                catch (Exception e)
                {
                    // Failures are wrapped with the field name here and with the type name in the
                    // outer catch, so a nested failure yields a chain of field and type messages.
                    throw new Exception("Error reading field '" + propName + "'", e);
                }
            }

            s.Read();
            return o;
        }
        catch (Exception e)
        {
            throw new Exception("Error reading object of type " + actualType?.Name.ToStringSafe(), e);
        }
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var actualType = o.GetType();

        s.Writer.WriteStartObject();

        // For a member declared as a base type that holds a derived instance, "$type" is written
        // first, which is where ParseStartWithBaseType looks for it.
        if (actualType != declaredType)
        {
            s.Writer.WritePropertyName("$type");
            s.WriteObject(actualType, actualType);
        }

        var members = actualType.GetIMembers().Where(x => !x.HasAttribute<SerializerIgnore>());
        foreach (var mi in members)
        {
            var value = mi.Get(o);
            // Null or default members are left out; a member holding 0 is therefore not written
            // and, on read, keeps whatever the constructor set.
            if (value.IsNullOrDefault())
            {
                continue; //Clean json
            }

            s.Writer.WritePropertyName(mi.Name);
            // An IProperty is written as its inner value, matching the read side.
            if (value is IProperty p)
            {
                s.WriteObject(p.ValueType, p.Value);
            }
            else
            {
                s.WriteObject(mi.ValueType, value);
            }
        }

        s.Writer.WriteEndObject();
    }
}

/// <summary>
/// MAC addresses are read with PhysicalAddress.Parse and written as colon-separated uppercase hex.
/// </summary>
public class PhysicalAddressHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(PhysicalAddress) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.String);
        var mac = PhysicalAddress.Parse((string)s.Reader.Value!);
        s.Read();
        return mac;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var physAddr = (PhysicalAddress)o;
        var bytes = physAddr.GetAddressBytes();
        // The bytes 0x00 and 0x1A become "00:1A".
        s.Writer.WriteValue(string.Join(":", bytes.Select(b => b.ToString("X2"))));
    }
}

/// <summary>
/// Uses one fixed pattern with second precision and no time zone, so fractional seconds and
/// DateTimeKind are not kept; parsing passes a null provider, so the current culture applies.
/// </summary>
public class DateTimeHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(DateTime) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.String);
        var dt = DateTime.ParseExact((string)s.Reader.Value!, "yyyy-MM-dd HH:mm:ss", null);
        s.Read();
        return dt;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var dt = (DateTime)o;
        s.Writer.WriteValue(dt.ToString("yyyy-MM-dd HH:mm:ss"));
    }
}

#region Incubator

/// <summary>
/// Reads the array into a List&lt;T&gt; first, then fills a new SourceList&lt;T&gt; through the
/// AddRange extension found by reflection.
/// </summary>
public class SourceListHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(SourceList<>) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.StartArray);
        s.Read();
        var elemType = declaredType.GetGenericArguments()[0];
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType))!;
        while (s.Reader.TokenType != JsonToken.EndArray)
        {
            list.Add(s.ReadObject(elemType));
        }

        s.Reader.Read();

        var sourceList = Activator.CreateInstance(typeof(SourceList<>).MakeGenericType(elemType));
        // Selects the AddRange overload that takes two parameters and binds it to the element
        // type.
        var method = typeof(SourceListEditConvenienceEx).GetMethods()
            .First(m => m.Name == "AddRange" && m.GetParameters().Length == 2).MakeGenericMethod(elemType);
        method.Invoke(null, new[] { sourceList, list });

        return sourceList;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var sourceListType = o.GetType();
        var elemType = sourceListType.GetGenericArguments()[0];

        //Get the reslit from the SourceList object
        var items = (IEnumerable)sourceListType.GetProperty("Items").GetValue(o)!;

        s.Writer.WriteStartArray();
        foreach (var i in items)
        {
            s.WriteObject(elemType, i);
        }

        s.Writer.WriteEndArray();
    }
}

/// <summary>
/// Writes the cache's Items as an array; Read returns the collected List&lt;T&gt; of the first
/// generic argument, not a SourceCache.
/// </summary>
public class SourceCacheHandler : IJSerializerHandler
{
    public List<Type> HandledTypes => new List<Type> { typeof(SourceCache<,>) };

    public object? Read(JSerializer s, Type declaredType)
    {
        s.ExpectToken(JsonToken.StartArray);
        s.Read();
        var elemType = declaredType.GetGenericArguments()[0];
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType))!;
        while (s.Reader.TokenType != JsonToken.EndArray)
        {
            list.Add(s.ReadObject(elemType));
        }

        s.Reader.Read();

        return list;
    }

    public void Write(JSerializer s, Type declaredType, object o)
    {
        var sourceListType = o.GetType();
        var elemType = sourceListType.GetGenericArguments()[0];

        //Get the reslit from the SourceList object
        var items = (IEnumerable)sourceListType.GetProperty("Items").GetValue(o)!;

        s.Writer.WriteStartArray();
        foreach (var i in items)
        {
            s.WriteObject(elemType, i);
        }

        s.Writer.WriteEndArray();
    }
}

#endregion

#endregion

/// <summary>
/// The default GetSerializeType reports T, and ISerializeAsValueHandler writes the inner value with
/// that type.
/// </summary>
public interface ISerializeAsValue<T> : ISerializeAsValue
{
    public Type GetSerializeType()
    {
        return typeof(T);
    }
}

/// <summary>
/// Prefixes the message with the reader's line and position, written as "line:position: message".
/// </summary>
public class ReadException : Exception
{
    public ReadException(JsonTextReader r, string message) : base($"{r.LineNumber}:{r.LinePosition}: {message}")
    {
    }
}

public class JsonFrame
{
    public Version Version;
    public object Data;
}
