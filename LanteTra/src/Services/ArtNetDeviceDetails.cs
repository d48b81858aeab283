using System.Collections.Generic;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.Services;

/// <summary>
/// Aggregated Art-Net metadata for a device.
/// </summary>
public sealed record ArtNetDeviceDetails(
    string? DeviceLabel,
    ushort DmxStartAddress,
    ushort DmxFootprint,
    byte Personality,
    byte PersonalityCount,
    string DmxMode,
    string SoftwareVersionLabel,
    ushort DeviceModelId,
    uint SoftwareVersionId,
    bool SupportsFtc = false,
    IReadOnlyList<DmxPersonality>? Personalities = null)
{
}
