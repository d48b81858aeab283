/*
 * Holds the current login state and converts it to and from JSON through the source-generated
 * AuthenticationJsonContext.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraNo.evvera
{
    public class AuthenticationInfo
    {
        public AuthenticationMethod AuthenticationType { get; set; }
        public string DisplayName { get; set; } = "";
        public DateTime ValidUntil { get; set; }
        public List<string> Roles { get; set; } = [];
        public List<string> Permissions { get; set; } = [];
        public string? BearerToken { get; set; }

        public string ToJsonString() => JsonSerializer.Serialize(this, AuthenticationJsonContext.Default.AuthenticationInfo);
        /// <summary>
        /// Never throws: null, blank or malformed JSON, or a JSON null literal, all return a fresh
        /// default instance, so callers cannot tell bad input from empty input.
        /// </summary>
        public static AuthenticationInfo FromJsonString(string? inp) { if (string.IsNullOrWhiteSpace(inp)) return new(); try { return JsonSerializer.Deserialize(inp, AuthenticationJsonContext.Default.AuthenticationInfo) ?? new(); } catch { return new(); } }
    }

    [JsonSerializable(typeof(AuthenticationInfo))]
    internal partial class AuthenticationJsonContext : JsonSerializerContext
    {
    }
}
