/*
 * Converts a value to a target type by first looking up a converter registered for the exact pair
 * of runtime type and target, falling back to Convert.ChangeType otherwise.
 */
using System;
using System.Collections.Generic;

namespace Core;

public class TypeConverter
{
	public struct ConverterType
	{
		public Type From;

		public Type To;

		public ConverterType(Type f, Type t)
		{
			From = f;
			To = t;
		}
	}

	public delegate object Converter(object input);

	private static Dictionary<ConverterType, Converter> _Converters;

	static TypeConverter()
	{
		_Converters = new Dictionary<ConverterType, Converter>();
		RegisterConverter<ulong, System.Net.IPAddress>((object o) => System.Net.IPAddress.Parse(((ulong)(dynamic)o).ToString()));
		RegisterConverter<long, System.Net.IPAddress>((object o) => System.Net.IPAddress.Parse(((long)(dynamic)o).ToString()));
	}

	public static object Convert(Type target, dynamic o)
	{
		// Matches only the exact runtime type, so an int input does not use the long converter and
		// goes to ChangeType instead.
		if (_Converters.TryGetValue(new ConverterType(o.GetType(), target), out var value))
		{
			return value(o);
		}
		return System.Convert.ChangeType(o, target);
	}

	public static T Convert<T>(Type target, dynamic o)
	{
		return (T)Convert(target, o);
	}

	public static void RegisterConverter<S, T>(Converter c)
	{
		RegisterConverter(new ConverterType(typeof(S), typeof(T)), c);
	}

	public static void RegisterConverter(ConverterType t, Converter c)
	{
		// Dictionary.Add throws if the same type pair is registered twice.
		_Converters.Add(t, c);
	}
}
