/*
 * Maps manufacturer IDs to names, loaded from an embedded JSON resource into a shared static
 * dictionary.
 */
using Core;
using Core.Ext;
using Core.Misc;
using Core.Serializer;
using Core.Serializer.Json;
using System.Collections.Generic;
using System.Linq;

namespace RDM
{
    public class Manufacturers
    {
        [SerializerIgnore]
        public static Dictionary<ushort, string> Entries = new Dictionary<ushort, string>();

        public static void Load()
        {
            var resource = Resources.GetFiles<RDMModule>()
                .Where(f => f.ManifestName == "RDM.Resources.esta_manufacturer_names.json")
                .FirstOrDefault()
                .GetReader();

            // Load replaces the whole dictionary, so Get sees an empty table until Load has run.
            Entries = new JSerializer().Read<Dictionary<ushort, string>>(resource);

            Log.Debug($"Successfully loaded {Entries.Count} manufacturer ids.");
        }

        public static string Get(ushort id)
        {
            if (Entries.TryGetValue(id, out var name))
                return name;

            // Unlisted IDs, and every ID looked up before Load, give "Unknown".
            return "Unknown";
        }
    }
}
