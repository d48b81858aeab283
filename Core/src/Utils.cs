/*
 * Helpers that read an Avalonia asset as text and replace a null reference with a new instance
 * built by the parameterless constructor.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform;

namespace Core;

public static class Utils
{
	public static async Task<string?> AssetReadAllText(Uri uri)
	{
		using Stream stream = AssetLoader.Open(uri);
		using StreamReader reader = new StreamReader(stream);
		return await reader.ReadToEndAsync();
	}

	public static T AssertExists<T>(this T? o) where T : class
	{
		if (o == null)
		{
			return Activator.CreateInstance<T>();
		}
		return o;
	}
}
