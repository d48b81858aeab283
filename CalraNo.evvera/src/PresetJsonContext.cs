using System.Text.Json.Serialization;

namespace CalraNo.evvera
{
    /// <summary>
    /// Source-generated JSON serialization context for IPTesterPreset.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(IPTesterPreset))]
    internal partial class PresetJsonContext : JsonSerializerContext;
}
