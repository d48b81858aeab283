using System.Collections.Generic;

namespace LanteTra.Models.DeviceConfiguration;

public sealed class DeviceParameterDefinition
{
    // Group label used when a PID entry carries no "Group".
    public const string DefaultGroup = "General";

    public required string Name { get; init; }
    public required ushort Pid { get; init; }
    public required string DisplayName { get; init; }
    public string Group { get; init; } = DefaultGroup;
    /// <summary>Display order of <see cref="Group"/>, from the "GroupOrder" JSON field (lowest
    /// first). <see cref="int.MaxValue"/> when the PID entry carries none.</summary>
    public int GroupOrder { get; init; } = int.MaxValue;
    /// <summary>Display order within the group, from the "Order" JSON field (lowest first).
    /// <see cref="int.MaxValue"/> when the PID entry carries none.</summary>
    public int Order { get; init; } = int.MaxValue;
    public required DeviceParameterDataType DataType { get; init; }
    public IReadOnlyList<DeviceParameterOption> Options { get; init; } = [];
    public int DefaultValue { get; init; }
    public int Minimum { get; init; }
    /// <summary>
    /// Stays 0 when the profile gives no Max. Together with a Minimum of 0 this turns clamping off.
    /// </summary>
    public int Maximum { get; init; }
    public bool IsNfcSupported { get; init; }
    public RdmParameterType RdmType { get; init; }

    public bool HasOptions
    {
        get { return Options.Count > 0; }
    }

    /// <summary>
    /// Uses the first option with a matching value, and falls back to the decimal number when none
    /// matches, e.g. 7 becomes "7".
    /// </summary>
    public string GetLabel(int value)
    {
        foreach (var option in Options)
        {
            if (option.Value == value)
            {
                return option.Label;
            }
        }

        return value.ToString();
    }
}
