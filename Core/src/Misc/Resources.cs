/*
 * Finds and opens resources embedded in assemblies. GetFiles wraps each manifest resource name of
 * an assembly in a handle that opens it on demand. The static stream helpers look a name up in a
 * given assembly or, by default, in the assembly of the method calling them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Metalama.Patterns.Memoization;

namespace Core.Misc
{
	public class ResourceHandle
	{
		public Assembly assembly;
		public string ManifestName;
		string _FileName;

		[Memoize]
		public string FileName
		{
			get
			{
				if (_FileName == null)
				{
					string name;
					var sp = ManifestName.Split('.');
					if (sp.Length < 2)
					{
						name = ManifestName;
					}
					else
					{
						// Keeps the last two dot-separated segments, so "App.Data.config.json"
						// gives "config.json".
						name = $"{sp[^2]}.{sp[^1]}";
					}
					_FileName = name;
				}
				return _FileName;
			}
		}

		public Stream GetStream()
		{
			return assembly.GetManifestResourceStream(ManifestName);
		}
		
		public StreamReader GetReader()
		{
			return new StreamReader(this.GetStream());
		}
    }

	public static class Resources
	{
		public static IEnumerable<ResourceHandle> GetFiles<T>()
		{
			return GetFiles(typeof(T).Assembly);
		}

		public static IEnumerable<ResourceHandle> GetFiles(Assembly a)
		{
			return a.GetManifestResourceNames().Select(rn => new ResourceHandle()
			{
				assembly = a,
				ManifestName = rn
			});
		}

		public static Stream GetStream(string resourceName)
		{
			return Assembly.GetCallingAssembly().GetManifestResourceStream(resourceName);
		}
		
		public static StreamReader GetTextStream(string resourceName, Assembly a = null)
		{
			var assembly = a == null ? Assembly.GetCallingAssembly() : a;
			Stream stream = assembly.GetManifestResourceStream(resourceName);
			// A missing resource yields a null stream, which is reported here together with the
			// assembly name.
			if (stream == null)
			{
				throw new Exception($"Could not open stream for {assembly.GetName()}.{resourceName}");
			}
			return new StreamReader(stream);
		}
	}
}
