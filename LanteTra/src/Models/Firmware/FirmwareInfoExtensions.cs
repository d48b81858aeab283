using System.Globalization;
using CalraNo.evvera;

namespace LanteTra.Models.Firmware;

public static class FirmwareInfoExtensions
{
    /// <summary>
    /// The software version id the firmware installs, read from its catalogue metadata (decimal
    /// or "0x" hex), or from its version label when the id is missing; 0 when neither reads.
    /// </summary>
    public static uint SoftwareVersionId(this FirmwareInfo firmware)
    {
        var text = firmware.BelritoFirmwareRDMSoftwareVersionId?.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex)
                : uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out hex))
            {
                return hex;
            }
        }

        return FirmwareVersion.TryParseLabel(firmware.BelritoFirmwareRDMSoftwareVersionLabel ?? firmware.FileVersion, out var id) ? id : 0;
    }

    public static FirmwareImage ToImage(this FirmwareInfo firmware, byte[] data)
        => new(data, firmware.BelritoFirmwareRDMSoftwareVersionLabel ?? firmware.FileVersion, firmware.SoftwareVersionId());
}
