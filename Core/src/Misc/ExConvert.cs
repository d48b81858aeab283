/*
 * Converts a value to a target type. Strings starting with 0x, in either case, are parsed as
 * hexadecimal when the target is one of five integer types; everything else goes through
 * Convert.ChangeType, and null stays null.
 */
using System;
using System.Globalization;

namespace Core.Misc
{
	public static class ExConvert
	{
		public static object ChangeType(object value, Type targetType)
		{
			if (value == null)
			{
				return null;
			}
			if (value is string s)
			{
				if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				{
					// Parse hexadecimal
					var hexValue = s.Substring(2);
					// "0xFF" to byte yields 255. Signed targets read the digits as two's
					// complement, so "0xFFFF" to short yields -1.
					return targetType switch
					{
						Type t when t == typeof(uint) => uint.Parse(hexValue, NumberStyles.HexNumber),
						Type t when t == typeof(ushort) => ushort.Parse(hexValue, NumberStyles.HexNumber),
						Type t when t == typeof(byte) => byte.Parse(hexValue, NumberStyles.HexNumber),
						Type t when t == typeof(int) => int.Parse(hexValue, NumberStyles.HexNumber),
						Type t when t == typeof(short) => short.Parse(hexValue, NumberStyles.HexNumber),
						_ => Convert.ChangeType(value, targetType)
					};
				}
			}
			// Handle other conversions
			return Convert.ChangeType(value, targetType);
		}
	}
}
