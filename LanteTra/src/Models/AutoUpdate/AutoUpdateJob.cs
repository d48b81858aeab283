namespace LanteTra.Models.AutoUpdate;

/// <summary>
/// An auto-update job: the firmware to install on devices that match <see cref="DeviceKey"/>.
/// </summary>
public sealed class AutoUpdateJob
{
    /// <summary>Matching key of the target device.</summary>
    public string DeviceKey { get; set; } = string.Empty;

    /// <summary>Recorded device name.</summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Firmware version to install.</summary>
    public uint FirmwareVersionId { get; set; }

    /// <summary>Recorded firmware version label.</summary>
    public string FirmwareLabel { get; set; } = string.Empty;

    /// <summary>Recorded RDM UID pattern of the target device.</summary>
    public string RdmUidPattern { get; set; } = string.Empty;

    /// <summary>Name of a locally stored firmware file, if any.</summary>
    public string? LocalFirmwareFileName { get; set; }

    /// <summary>Whether the device is reset to its factory defaults after the update.</summary>
    public bool FactoryReset { get; set; }

    /// <summary>Template the device is reconfigured with after the update, if any.</summary>
    public string? TemplateId { get; set; }

    /// <summary>Master switch of the job.</summary>
    public bool IsEnabled { get; set; } = true;
}
