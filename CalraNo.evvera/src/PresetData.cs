/*
 * Reads, writes and deletes preset objects as JSON files in a folder under the local app data
 * directory, using the source-generated PresetJsonContext for serialization. LoadAllPresets scans
 * that folder for preset-*.json files, loads each one through LoadPreset, drops those that fail
 * and sorts the rest by name. Save and delete act on the path stored in the preset itself rather
 * than on the folder. Exceptions in the single-preset methods are shown through UserMessage.Error
 * and turned into a null or false result.
 */
using System.IO;
using System.Text.Json;
using CalraNo.Logging;

namespace CalraNo.evvera
{
    /// <summary>
    /// Manages loading and saving of IPTester presets as JSON files.
    /// Presets are stored in %LOCALAPPDATA%/velvovan/ipTesterPresets/
    /// </summary>
    internal static class PresetData
    {
        /// <summary>
        /// The static constructor fixes the folder path once, before any member of the class is
        /// first used.
        /// </summary>
        static PresetData()
        {
            PathPresetDatabase = Path.Combine(Database.AppDataLocal, "velvovan", "ipTesterPresets");
        }

        internal static readonly string PathPresetDatabase;

        /// <summary>
        /// Loads all presets from the local app data directory.
        /// </summary>
        public static List<IPTesterPreset> LoadAllPresets()
        {
            var presets = new List<IPTesterPreset>();
            // A missing folder gives an empty list rather than an error, and the folder is not
            // created here.
            if (!Directory.Exists(PathPresetDatabase))
                return presets;

            // Only files matching the preset-*.json pattern are read, and any other file in the
            // folder is ignored.
            foreach (string filePath in Directory.GetFiles(PathPresetDatabase, "preset-*.json"))
            {
                var preset = LoadPreset(filePath);
                if (preset is not null)
                    presets.Add(preset);
            }

            // The sort ignores case, so "alpha" comes before "Beta", and it does not depend on the
            // order the files were listed in.
            presets.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return presets;
        }

        /// <summary>
        /// Loads a single preset from a JSON file.
        /// </summary>
        public static IPTesterPreset? LoadPreset(string filePath)
        {
            try
            {
                string json = File.ReadAllText(filePath);

                // The "as" cast gives null when the result is not an IPTesterPreset, and
                // LoadAllPresets skips it.
                return JsonSerializer.Deserialize(json, typeof(IPTesterPreset), PresetJsonContext.Default) as IPTesterPreset;
            }
            catch (Exception ex)
            {
                UserMessage.Error($"Failed to load preset from '{filePath}'", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Saves a preset to its designated file path.
        /// </summary>
        public static bool SavePreset(IPTesterPreset preset)
        {
            // A blank path returns false without showing any message.
            if (string.IsNullOrWhiteSpace(preset.FilePath))
                return false;

            try
            {
                string? directory = Path.GetDirectoryName(preset.FilePath);
                // The parent folder is created first because File.WriteAllText does not create
                // missing directories.
                if (directory is not null && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                string json = JsonSerializer.Serialize(preset, typeof(IPTesterPreset), PresetJsonContext.Default);
                File.WriteAllText(preset.FilePath, json);
                return true;
            }
            catch (Exception ex)
            {
                UserMessage.Error($"Failed to save preset '{preset.Name}'", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes a preset file from disk.
        /// </summary>
        public static bool DeletePreset(IPTesterPreset preset)
        {
            if (string.IsNullOrWhiteSpace(preset.FilePath))
                return false;

            try
            {
                // A file that is already gone still counts as a successful delete.
                if (File.Exists(preset.FilePath))
                    File.Delete(preset.FilePath);
                return true;
            }
            catch (Exception ex)
            {
                UserMessage.Error($"Failed to delete preset '{preset.Name}'", ex.Message);
                return false;
            }
        }
    }
}
