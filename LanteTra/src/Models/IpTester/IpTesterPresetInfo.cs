using System.Text.Json.Serialization;
using CalraNo.solmelor.Models;

namespace LanteTra.Models.IpTester;

/// <summary>
/// A preset of the app's library (official or custom), in the JSON form of the preset files, the
/// cloud cache, the export and the bundled assets. The test mode follows from the stages present:
/// pressure, vacuum or both.
/// </summary>
public sealed class IpTesterPresetInfo
{
    public string Name { get; init; } = string.Empty;

    public string ArticleNumber { get; init; } = string.Empty;

    /// <summary>RDM manufacturer and product of the matching devices as "MMMM:PPPP", null for none.</summary>
    public string? RdmUidPrefix { get; init; }

    public string ExecutionInfo { get; init; } = string.Empty;

    /// <summary>Revision stamp of an official preset, null when it carries none.</summary>
    public DateTimeOffset? ModifiedAt { get; init; }

    public IpTesterPressureStageJson? Pressure { get; init; }

    public IpTesterVacuumStageJson? Vacuum { get; init; }

    /// <summary>Pressure and vacuum give the combined mode; a preset without a stage only dehumidifies.</summary>
    [JsonIgnore]
    public TestMode Mode => (Pressure, Vacuum) switch
    {
        ({ }, { }) => TestMode.PressureAndVacuum,
        ({ }, null) => TestMode.Pressure,
        (null, { }) => TestMode.Vacuum,
        _ => TestMode.Dehumidify
    };

    /// <summary>The preset as the device stores it; a stage the mode does not use is sent as zero.</summary>
    public Preset ToPreset() => new(
        Name,
        Mode,
        Pressure is { } pressure ? new PressureParameters(pressure.TargetValuePa, pressure.MaxLeakagePa, pressure.HoldTimeSeconds, pressure.TimeoutSeconds) : PressureParameters.Zero,
        Vacuum is { } vacuum ? new VacuumParameters(vacuum.TargetValuePa, vacuum.MaxLeakagePa, vacuum.HoldTimeSeconds, vacuum.TimeoutSeconds) : VacuumParameters.Zero,
        ExecutionInfo);

    /// <summary>A library entry from a device preset; only the stages its mode uses are kept.</summary>
    public static IpTesterPresetInfo FromPreset(Preset preset, string? articleNumber = null, string? rdmUidPrefix = null) => new()
    {
        Name = preset.Name.Trim(),
        ArticleNumber = articleNumber ?? string.Empty,
        RdmUidPrefix = rdmUidPrefix,
        ExecutionInfo = preset.ExecutionInfo?.Trim() ?? string.Empty,
        Pressure = IpTesterPresetComparison.UsesPressure(preset.Mode)
            ? new() { TargetValuePa = preset.Pressure.TargetValuePa, MaxLeakagePa = preset.Pressure.MaxLeakagePa, HoldTimeSeconds = preset.Pressure.HoldTimeSeconds, TimeoutSeconds = preset.Pressure.TimeoutSeconds }
            : null,
        Vacuum = IpTesterPresetComparison.UsesVacuum(preset.Mode)
            ? new() { TargetValuePa = preset.Vacuum.TargetValuePa, MaxLeakagePa = preset.Vacuum.MaxLeakagePa, HoldTimeSeconds = preset.Vacuum.HoldTimeSeconds, TimeoutSeconds = preset.Vacuum.TimeoutSeconds }
            : null
    };

    /// <summary>A copy under another name and product; a missing execution info or article number becomes empty.</summary>
    public IpTesterPresetInfo With(string name, string? articleNumber, string? rdmUidPrefix) => new()
    {
        Name = name,
        ArticleNumber = articleNumber ?? string.Empty,
        RdmUidPrefix = rdmUidPrefix,
        ExecutionInfo = ExecutionInfo ?? string.Empty,
        ModifiedAt = ModifiedAt,
        Pressure = Pressure,
        Vacuum = Vacuum
    };
}

/// <summary>The pressure stage of a preset, pressures in Pa.</summary>
public sealed class IpTesterPressureStageJson
{
    public float TargetValuePa { get; init; }
    public float MaxLeakagePa { get; init; }
    public float HoldTimeSeconds { get; init; }
    public float TimeoutSeconds { get; init; }
}

/// <summary>The vacuum stage of a preset, pressures in Pa; the target is negative.</summary>
public sealed class IpTesterVacuumStageJson
{
    public float TargetValuePa { get; init; }
    public float MaxLeakagePa { get; init; }
    public float HoldTimeSeconds { get; init; }
    public float TimeoutSeconds { get; init; }
}
