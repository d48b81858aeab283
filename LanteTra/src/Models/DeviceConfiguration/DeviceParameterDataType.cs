/*
 * Shared vocabulary for device parameters: string keys for the DMX start address and personality,
 * the value widths a parameter can have, and whether RDM exposes it read-only, editable or not at
 * all.
 */
using System;
using Avalonia.Input;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.Models.DeviceConfiguration;

public static class WellKnownParameters
{
    public const string DmxStartAddress = "DMX_START_ADDRESS";
    public const string DmxPersonality = "DMX_PERSONALITY";
}
public enum DeviceParameterDataType
{
    Byte,
    UInt16,
    Bool
}
public enum RdmParameterType
{
    None,
    ReadOnly,
    Editable
}
