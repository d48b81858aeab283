/*
 * String helpers for parsing, formatting, splitting and cleaning text, plus shortcuts into Log.
 */
using System.Net;

namespace Core;

public static class StringExt
{
	public static IPEndPoint? ToIPEndPoint(this string endpointString)
	{
		if (string.IsNullOrWhiteSpace(endpointString))
			return null;

		var split = endpointString.Split(':');
		return new IPEndPoint(IPAddress.Parse(split[0]), Convert.ToInt32(split[1]));
	}
	/// <summary>
	/// Adds a space before each uppercase letter after the first character, so "MaxValue" becomes
	/// "Max Value". An empty string throws on s[0].
	/// </summary>
	public static string CamelToPretty(this string s)
	{
		var ret = "";
		ret += s[0];
		for (int i = 1; i < s.Length; i++)
		{
			var c = s[i];
			if (char.IsUpper(c))
				ret += " ";
			ret += c;
		}
		return ret;
	}

	/// <summary>
	/// Being an iterator, the argument checks run at first enumeration, not at the call. "abcde"
	/// with length 2 yields "ab", "cd", "e".
	/// </summary>
	public static IEnumerable<String> SplitInParts(this String s, Int32 partLength)
	{
		if (s == null)
			throw new ArgumentNullException(nameof(s));
		if (partLength <= 0)
			throw new ArgumentException("Part length has to be positive.", nameof(partLength));

		for (var i = 0; i < s.Length; i += partLength)
			yield return s.Substring(i, Math.Min(partLength, s.Length - i));
	}

	/// <summary>
	/// A maxLength larger than the string returns it unchanged; a negative value throws from
	/// Substring.
	/// </summary>
	public static string Truncate(this string str, int maxLength)
	{
		if (str.Length > maxLength)
			return str.Substring(0, maxLength);
		else
			return str;
	}

	public static void Print(this string s)
	{
		Log.Write(s);
	}

	public static void Debug(this string s)
	{
		Log.Debug(s);
	}

	/// <summary>
	/// Removes every character the current platform forbids in file names; on Windows "a:b?.txt"
	/// becomes "ab.txt".
	/// </summary>
	public static string NormalizeFilename(this string fileName)
		=> Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
}
