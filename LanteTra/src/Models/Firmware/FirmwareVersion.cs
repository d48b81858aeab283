using System.Globalization;

namespace LanteTra.Models.Firmware;

/// <summary>
/// Converts between an RDM software version id and its label. The id packs one part per byte,
/// the last part in the lowest byte: "V1.4.2" is 0x00010402 and "V1.2.3.4" is 0x01020304.
/// </summary>
public static class FirmwareVersion
{
    /// <summary>
    /// 0x00010402 gives "V1.4.2"; an id with a non-zero top byte gives four parts.
    /// </summary>
    public static string Format(uint versionId)
    {
        var major = (versionId >> 24) & 0xFF;
        return major == 0
            ? $"V{(versionId >> 16) & 0xFF}.{(versionId >> 8) & 0xFF}.{versionId & 0xFF}"
            : $"V{major}.{(versionId >> 16) & 0xFF}.{(versionId >> 8) & 0xFF}.{versionId & 0xFF}";
    }

    /// <summary>
    /// Reads labels such as "V1.1.3", "v2.0" or "1.2.3.4": an optional leading V and one to four
    /// dot-separated parts of 0 to 255.
    /// </summary>
    public static bool TryParseLabel(string? label, out uint versionId)
    {
        versionId = 0;
        var text = label?.Trim() ?? string.Empty;
        if (text.StartsWith('V') || text.StartsWith('v'))
        {
            text = text[1..];
        }

        var parts = text.Split('.');
        if (text.Length == 0 || parts.Length > 4)
        {
            return false;
        }

        foreach (var part in parts)
        {
            if (!byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            {
                versionId = 0;
                return false;
            }

            versionId = (versionId << 8) | value;
        }

        // Fewer than three parts are padded at the end, so "V2.1" reads as V2.1.0.
        for (var count = parts.Length; count < 3; count++)
        {
            versionId <<= 8;
        }

        return true;
    }
}
