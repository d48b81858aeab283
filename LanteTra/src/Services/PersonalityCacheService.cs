using System.Text.Json;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.Services;

/// <summary>Devices of one manufacturer and model with one software version share their personalities.</summary>
public readonly record struct PersonalityCacheKey(ushort ManufacturerId, ushort DeviceModelId, uint SoftwareVersionId);

/// <summary>
/// The DMX personality lists read from devices the product catalogue does not know, kept across
/// runs in personality_cache.json in the local storage folder.
/// </summary>
public sealed class PersonalityCacheService
{
    private const string LogSource = "PersonalityCache";

    private readonly object sync = new();
    private readonly Dictionary<PersonalityCacheKey, IReadOnlyList<DmxPersonality>> entries = [];
    private readonly string filePath = Path.Combine(SettingsService.Instance.LocalStorageFolder, "personality_cache.json");

    public static PersonalityCacheService Instance { get; } = new();

    private PersonalityCacheService()
    {
        try
        {
            if (File.Exists(filePath))
            {
                foreach (var entry in JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(filePath)) ?? [])
                {
                    entries[entry.Key] = entry.Personalities;
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning(LogSource, $"The personality cache could not be read: {ex.Message}");
        }
    }

    /// <summary>The stored list, only when it has as many entries as the device reports.</summary>
    public IReadOnlyList<DmxPersonality>? Find(PersonalityCacheKey key, byte personalityCount)
    {
        lock (sync)
        {
            return entries.TryGetValue(key, out var personalities) && personalities.Count == personalityCount ? personalities : null;
        }
    }

    public void Store(PersonalityCacheKey key, IReadOnlyList<DmxPersonality> personalities)
    {
        lock (sync)
        {
            entries[key] = personalities;
            Save();
        }
    }

    public void Clear()
    {
        lock (sync)
        {
            entries.Clear();
            Save();
        }
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(filePath, JsonSerializer.Serialize(entries.Select(entry => new Entry(entry.Key, entry.Value.ToList()))));
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning(LogSource, $"The personality cache could not be written: {ex.Message}");
        }
    }

    private sealed record Entry(PersonalityCacheKey Key, List<DmxPersonality> Personalities);
}
