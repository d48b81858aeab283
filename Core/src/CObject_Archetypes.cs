/*
 * Keeps a process-wide archetype registry keyed by name. Embedded JSON resources are copied to the
 * Archetypes directory, every JSON file there is deserialized into a CObject and registered, and
 * new instances are cloned from registered ones. Registering marks the object as an archetype,
 * sets its accidential properties undefined and writes it to disk only when no file of that name
 * exists. InitArchetypes has to run before GetArchetype or CreateFromArchetype, because the
 * registry starts empty.
 */
using Core.Ext;
using Core.Misc;
using Core.Serializer.Json;
using ReactiveUI;
using System.Reflection;
using System.Reflection.PortableExecutable;

namespace Core
{
	public partial class CObject
	{
		/// <summary>
		/// Reads in all json files in the ./Archetypes directory
		/// and registers then afterwards
		/// </summary>
		/// <returns></returns>
		public static async Task InitArchetypes(Assembly archetypeSourceAssembly)
		{
			Log.Write("Archetype path " + ArchetypePath);
			// Extraction runs first so embedded archetypes are on disk before the directory is
			// scanned; FileMode.Create truncates, so same-named files are overwritten on every
			// start.
			await CObject.TryExtractArchetypes(archetypeSourceAssembly);

			// gather all available archetypes from the filesystem
			var archetype_files = Directory.GetFiles(ArchetypePath, "*.json");

			// Files load one after another on a thread-pool thread; a failure in one file,
			// including the duplicate-name exception from RegisterAsArchetype, is logged and the
			// loop moves on.
			await Task.Run(() =>
			{
				foreach (var f in archetype_files)
				{
					Log.Write("Loading archetype from file '" + f + "'");

					using var s = new StreamReader(f);
					var serializer = new JSerializer(CObject.SerializerConfig);
					try
					{
						var atype = (CObject)serializer.Read(s, typeof(CObject), true);

						CObject.RegisterAsArchetype(atype);
					}
					catch (Exception e)
					{
						Log.Exception(new Exception("Error loading Archetype '" + f + "'", e));
					}
				}
			}); // Task.Run
		}

		protected static async Task TryExtractArchetypes(Assembly assembly)
		{
			var context_files = Resources.GetFiles(assembly);

			// A resource qualifies when its manifest name contains Archetypes and its file name
			// ends in .json; the query is lazy, so Count and the loop each enumerate it again.
			var archetype_resource = context_files
				.Where(f => f.ManifestName.Contains("Archetypes") && f.FileName.EndsWith(".json"));

			if (!Directory.Exists(ArchetypePath))
				Directory.CreateDirectory(ArchetypePath);

			Log.Debug($"Extracting {archetype_resource.Count()} embedded archetypes to filesystem.");

			foreach (var res_file in archetype_resource)
			{
				try
				{
					var res_target_path = Path.Combine(ArchetypePath, res_file.FileName);

					Log.Write("Extracting archetype from embedded resource '" + res_file.ManifestName + "'");

					using (FileStream fs = new FileStream(res_target_path, FileMode.Create, FileAccess.Write))
					{
						await res_file.GetStream().CopyToAsync(fs);
					}
				}
				catch (Exception e)
				{
					Log.Exception(new Exception("Error while extracting embedded archetype '" + res_file.ManifestName + "'", e));
				}
			}
		}

		/// <summary>
		/// Throws KeyNotFoundException for an unknown name, and yields null when the stored
		/// archetype is not a T because of the as cast.
		/// </summary>
		public static T GetArchetype<T>(string name) where T : CObject
			=> ArchetypeRegistry[name] as T;

		/// <summary>
		/// Returns the first match in registry order, or null if none; a match of another type
		/// throws InvalidCastException from the direct cast.
		/// </summary>
		public static T GetArchetype<T>(Predicate<CObject> pred) where T : CObject
			=> (T)Archetypes.FirstOrDefault(a => pred(a));

		public static T CreateFromArchetype<T>(string name) where T : CObject
			=> GetArchetype<T>(name).Clone<T>(true);

		public static T CreateFromArchetype<T>(Predicate<CObject> pred) where T : CObject
			=> GetArchetype<T>(pred).Clone<T>(true);

		/// <summary>
		/// Register this object as an archetype.
		/// Optionally, write it to the file system in
		/// The directory ./Archetypes for redistribution
		/// </summary>
		/// <param name="archetype"></param>
		public static void RegisterAsArchetype(CObject archetype)
		{
			// The duplicate check comes first, so a rejected archetype is left unmodified.
			if (ArchetypeRegistry.ContainsKey(archetype.Name))
				throw new Exception("Archetype with name '" + archetype.Name + "' is already registered.");

			archetype.IsArchetype = true;

			SetAccidentialToUndefined(archetype);
			
			if (!Directory.Exists(ArchetypePath))
				Directory.CreateDirectory(ArchetypePath);

			// For example, an archetype named Tree is written to Archetypes/Tree.json; an existing
			// file is left as it is, so files loaded by InitArchetypes are not rewritten.
			var p = ArchetypePath + "/" + archetype.Name + ".json";
			if (!File.Exists(p))
			{
				using var s = new StreamWriter(p);
				archetype.Write(s, ICApplication.Instance.Version);
			}

			ArchetypeRegistry.Add(archetype.Name, archetype);
		}

		private static void SetAccidentialToUndefined(CObject archetype)
		{
			archetype.Where(p => p.IsAccidential()).ForEach(p => p.IsUndefined = true);
		}

		public void Write(TextWriter w, Version version = null)
		{
			var s = new JSerializer(SerializerConfig);
			s.Write(w, typeof(CObject), this, version, false);
		}
	}
}
