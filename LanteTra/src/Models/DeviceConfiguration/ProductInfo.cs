/*
 * Holds product data deserialized from JSON and derives the parameter definitions that the
 * configuration code uses. Each SupportedPIDs entry is filtered and converted into a
 * DeviceParameterDefinition twice: once for the NFC list and once for the RDM list. Each list is
 * built on first access and then cached. Options come either from an entry's inline Values or from
 * the product's DMX personality list. MatchesUid compares a device's RDM UID bytes with the
 * product's UID pattern, where '*' matches any digit.
 */
using Avalonia.Media.Imaging;
using LanteTra.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace LanteTra.Models.DeviceConfiguration;

public sealed class DmxPersonality
{
    [JsonPropertyName("ID")]
    public int Id { get; init; }

    [JsonPropertyName("Name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("Length")]
    public int Length { get; init; }
}

public sealed class ProductPidValueJson
{
    public int Value { get; init; }
    public string Label { get; init; } = string.Empty;
}

public sealed class ProductPidJson
{
    public string Name { get; init; } = string.Empty;
    public string PID { get; init; } = string.Empty;
    public bool NFCSupported { get; init; }
    public string? RdmType { get; init; }
    public string? DisplayName { get; init; }
    /// <summary>Panel group ("Group"); null/empty falls back to
    /// <see cref="DeviceParameterDefinition.DefaultGroup"/>.</summary>
    public string? Group { get; init; }
    /// <summary>Group display order ("GroupOrder"); null becomes
    /// <see cref="int.MaxValue"/> in <see cref="DeviceParameterDefinition.GroupOrder"/>.</summary>
    public int? GroupOrder { get; init; }
    /// <summary>Within-group order ("Order"); null becomes
    /// <see cref="int.MaxValue"/> in <see cref="DeviceParameterDefinition.Order"/>.</summary>
    public int? Order { get; init; }
    public string? DataType { get; init; }
    public int DefaultValue { get; init; }
    /// <summary>
    /// A missing bound becomes 0, and DeviceParameter skips clamping when Maximum is not above
    /// Minimum.
    /// </summary>
    public int? Min { get; init; }
    public int? Max { get; init; }
    /// <summary>
    /// Inline options; these are ignored when ValueSource selects the personality list.
    /// </summary>
    public List<ProductPidValueJson>? Values { get; init; }
    public string? ValueSource { get; init; }
}

public sealed class ProductInfo
{
    // ValueSource value that means "take the options from the product's DMX
    // personality list" rather than inline Values.
    private const string PersonalityValueSource = "DMXPersonalities";

    public string DisplayName { get; init; } = string.Empty;
    public string ArticleNumber { get; init; } = string.Empty;
    public string ImageName { get; init; } = string.Empty;
    public string RdmUid { get; init; } = string.Empty;
    public string GTIN { get; init; } = string.Empty;
    public bool SupportsFTC { get; init; }

    [JsonPropertyName("DMXPersonalities")]
    public List<DmxPersonality> DmxPersonalities { get; init; } = [];

    [JsonPropertyName("SupportedPIDs")]
    public List<ProductPidJson> SupportedPids { get; init; } = [];

    /// <summary>
    /// Computed on every read of the property; nothing is stored in this object.
    /// </summary>
    [JsonIgnore]
    public Bitmap? Image => ProductImageLocator.GetImage(ArticleNumber, RdmUid);

    [JsonIgnore]
    public IReadOnlyList<DeviceParameterDefinition> ConfigurableParameters
    {
        // Built once and kept, so later changes to SupportedPids or DmxPersonalities do not show
        // up in either list.
        get { return configurableParameters ??= BuildParameterDefinitions(rdm: false); }
    }

    [JsonIgnore]
    public IReadOnlyList<DeviceParameterDefinition> RdmParameters
    {
        get { return rdmParameters ??= BuildParameterDefinitions(rdm: true); }
    }

    private IReadOnlyList<DeviceParameterDefinition>? configurableParameters;
    private IReadOnlyList<DeviceParameterDefinition>? rdmParameters;

    public bool MatchesUid(byte[] rdmUid)
    {
        return MatchesUid(rdmUid, exact: true);
    }

    public bool MatchesUid(byte[] rdmUid, bool exact)
    {
        // An array shorter than six bytes never matches, whatever the pattern is.
        if (rdmUid.Length < 6)
        {
            return false;
        }

        // Separators are stripped first, so a pattern such as "AB:CD-EF*1" becomes "ABCDEF*1",
        // which is exactly eight digits.
        var profileUid = RdmUid.Replace(":", string.Empty).Replace("-", string.Empty);
        if (profileUid.Length < 8)
        {
            return false;
        }

        // Compare the first eight hex digits ('*' matches any digit); a non-exact
        // match only compares digits 6 and 7.
        var deviceUid = Convert.ToHexString(rdmUid);
        // Convert.ToHexString writes uppercase, so only the pattern side needs upper-casing.
        // Example: the bytes 12 34 56 78 … give "12345678…". The exact pattern "****5678" matches.
        // The pattern "ABCD**78" matches only in non-exact mode, because that mode checks indexes
        // 6 and 7 alone.
        for (var index = exact ? 0 : 6; index < 8; index++)
        {
            if (profileUid[index] != '*' && char.ToUpperInvariant(profileUid[index]) != deviceUid[index])
            {
                return false;
            }
        }

        return true;
    }

    private IReadOnlyList<DeviceParameterDefinition> BuildParameterDefinitions(bool rdm)
    {
        var definitions = new List<DeviceParameterDefinition>();

        foreach (var entry in SupportedPids)
        {
            // An entry with no DataType is dropped from both lists.
            if (string.IsNullOrEmpty(entry.DataType))
            {
                continue;
            }

            // The parse ignores case. A missing or unrecognised RdmType becomes None, which keeps
            // the entry out of the RDM list.
            var rdmType = Enum.TryParse<RdmParameterType>(entry.RdmType, true, out var parsedRdmType)
                ? parsedRdmType
                : RdmParameterType.None;

            // RDM definitions need an RdmType; the others need NFC support.
            if ((rdm ? rdmType == RdmParameterType.None : !entry.NFCSupported)
                || !TryParsePid(entry.PID, out var pid)
                || !Enum.TryParse<DeviceParameterDataType>(entry.DataType, true, out var dataType))
            {
                // An unparsable PID or DataType also drops the entry without any error.
                continue;
            }

            // An entry that qualifies for both lists produces two separate definition instances. A
            // blank DisplayName or Group falls back to Name or the default group.
            definitions.Add(new DeviceParameterDefinition
            {
                Name = entry.Name,
                Pid = pid,
                DisplayName = string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.Name : entry.DisplayName!,
                Group = string.IsNullOrWhiteSpace(entry.Group) ? DeviceParameterDefinition.DefaultGroup : entry.Group!,
                GroupOrder = entry.GroupOrder ?? int.MaxValue,
                Order = entry.Order ?? int.MaxValue,
                DataType = dataType,
                DefaultValue = entry.DefaultValue,
                Options = BuildOptions(entry),
                Minimum = entry.Min ?? 0,
                Maximum = entry.Max ?? 0,
                IsNfcSupported = entry.NFCSupported,
                RdmType = rdmType
            });
        }

        return definitions;
    }

    private IReadOnlyList<DeviceParameterOption> BuildOptions(ProductPidJson entry)
    {
        // This match ignores case and takes priority over any inline Values. Each personality's Id
        // becomes the option value and its Name the label, in list order.
        if (string.Equals(entry.ValueSource, PersonalityValueSource, StringComparison.OrdinalIgnoreCase))
        {
            var personalityOptions = new List<DeviceParameterOption>();
            personalityOptions.AddRange(DmxPersonalities.Select(
                personality => new DeviceParameterOption(personality.Id, personality.Name)));
            return personalityOptions;
        }

        if (entry.Values is null || entry.Values.Count == 0)
        {
            return [];
        }

        var options = new List<DeviceParameterOption>();
        options.AddRange(entry.Values.Select(value => new DeviceParameterOption(value.Value, value.Label)));
        return options;
    }

    private static bool TryParsePid(string? text, out ushort pid)
    {
        pid = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (!trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Plain decimal.
            return ushort.TryParse(trimmed, out pid);
        }

        // The text after the prefix is read as hex, so "0x00E0" gives 224. An empty remainder or a
        // value above 0xFFFF fails.
        return ushort.TryParse(trimmed[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid);
    }
}
