namespace LanteTra.Models.Firmware;

/// <summary>
/// A firmware file ready to be flashed: its bytes, a display name and the software version id it
/// installs (0 when not known).
/// </summary>
public sealed record FirmwareImage(byte[] Data, string Name, uint VersionId = 0);
