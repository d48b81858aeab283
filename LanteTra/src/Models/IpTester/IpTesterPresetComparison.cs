using CalraNo.solmelor.Models;

namespace LanteTra.Models.IpTester;

/// <summary>
/// Which stages a test mode runs, and whether two presets hold the same test values.
/// </summary>
public static class IpTesterPresetComparison
{
    private const float PascalPerMillibar = 100f;

    public static bool UsesPressure(TestMode mode) => mode is TestMode.Pressure or TestMode.PressureAndVacuum;

    public static bool UsesVacuum(TestMode mode) => mode is TestMode.Vacuum or TestMode.PressureAndVacuum;

    /// <summary>
    /// Compares mode, the values of the stages the mode uses and the execution info, not the names.
    /// Values count as equal when they read alike on screen (0.1 mBar, 0.1 s), vacuum targets by
    /// magnitude, the same way the difference rows show them.
    /// </summary>
    public static bool ValuesEqual(Preset left, Preset right)
    {
        if (left.Mode != right.Mode)
            return false;

        if (UsesPressure(left.Mode)
            && !(SameMillibar(left.Pressure.TargetValuePa, right.Pressure.TargetValuePa)
                 && SameMillibar(left.Pressure.MaxLeakagePa, right.Pressure.MaxLeakagePa)
                 && SameSeconds(left.Pressure.HoldTimeSeconds, right.Pressure.HoldTimeSeconds)
                 && SameSeconds(left.Pressure.TimeoutSeconds, right.Pressure.TimeoutSeconds)))
            return false;

        if (UsesVacuum(left.Mode)
            && !(SameMillibar(Math.Abs(left.Vacuum.TargetValuePa), Math.Abs(right.Vacuum.TargetValuePa))
                 && SameMillibar(left.Vacuum.MaxLeakagePa, right.Vacuum.MaxLeakagePa)
                 && SameSeconds(left.Vacuum.HoldTimeSeconds, right.Vacuum.HoldTimeSeconds)
                 && SameSeconds(left.Vacuum.TimeoutSeconds, right.Vacuum.TimeoutSeconds)))
            return false;

        return string.Equals((left.ExecutionInfo ?? string.Empty).Trim(), (right.ExecutionInfo ?? string.Empty).Trim(), StringComparison.Ordinal);
    }

    private static bool SameMillibar(float leftPa, float rightPa) => SameSeconds(leftPa / PascalPerMillibar, rightPa / PascalPerMillibar);

    private static bool SameSeconds(float left, float right) => Math.Round(left, 1) == Math.Round(right, 1);
}
