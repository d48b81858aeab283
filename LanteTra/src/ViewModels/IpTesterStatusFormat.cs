using System.Collections.Generic;
using CalraNo.solmelor.Models;
using Avalonia.Media;

namespace LanteTra.ViewModels;

/// <summary>
/// Maps the IP-Tester enums onto the operator device's three-color
/// vocabulary — green / red / contextual neutral — so the page reads alike
/// in both apps while the IP-Tester's chain (P, V, Help, OK) keeps its own
/// palette. Color carries state everywhere; severity outside them uses
/// dedicated text badges.
/// </summary>
public static class IpTesterPalette
{
    /// <summary>Pressure — the IP-Tester's own medium blue.</summary>
    public static IBrush Pressure { get; } = new SolidColorBrush(Color.FromRgb(0x00, 0x96, 0xFF));

    /// <summary>Vacuum — the IP-Tester's violet.</summary>
    public static IBrush Vacuum { get; } = new SolidColorBrush(Color.FromRgb(0x99, 0x7D, 0xFF));

    /// <summary>
    /// Ok and Alert back the pass/fail results, so leak evaluation reads as green or red and
    /// nothing else.
    /// </summary>
    public static IBrush Ok { get; } = new SolidColorBrush(Color.FromRgb(0x2F, 0xA3, 0x00));
    public static IBrush Alert { get; } = new SolidColorBrush(Color.FromRgb(0xEB, 0x00, 0x00));
    /// <summary>
    /// Help covers stabilization, overheat protection and any result other than leaky or not leaky,
    /// timeout included.
    /// </summary>
    public static IBrush Help { get; } = new SolidColorBrush(Color.FromRgb(0xDE, 0xCE, 0x68));
    public static IBrush Neutral { get; } = new SolidColorBrush(Color.FromRgb(0xA1, 0xAA, 0xAD));
    public static IBrush Offline { get; } = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x5A));

    /// <summary>
    /// The IP-Tester timer sweep colors: the pressure/vacuum value lives in
    /// the circle itself, so the fill must change with the phase. Summaries
    /// show <see cref="Pressure"/> and <see cref="Vacuum"/> side by side.
    /// </summary>
    public static IBrush ForStatus(DeviceStatus status) => status switch
    {
        DeviceStatus.Pressure => Pressure,
        DeviceStatus.Vacuum => Vacuum,
        DeviceStatus.Stabilization or DeviceStatus.OverheatProtection => Help,
        DeviceStatus.Ok => Ok,
        _ => Neutral,
    };

    /// <summary>
    /// Leak evaluation: no leak is GREEN ("OK" signal), a leak is RED
    /// ("error" signal).
    /// </summary>
    public static IBrush ForResult(TestResult result) => result switch
    {
        TestResult.NotLeaky => Ok,
        TestResult.Leaky => Alert,
        _ => Help,
    };
}

/// <summary>
/// Result wording with the clear PASS / FAIL / OT badges of the IP-Tester.
/// </summary>
public static class IpTesterResultFormat
{
    /// <summary>
    /// Unlisted results fall back to the enum name, so a new result value still shows a readable
    /// badge instead of a blank.
    /// </summary>
    public static string Badge(TestResult result) => result switch
    {
        TestResult.NotLeaky => "PASS",
        TestResult.Leaky => "FAIL",
        TestResult.Timeout => "OT",
        _ => result.ToString(),
    };

    /// <summary>
    /// Sentence form of a result — the word already carries pass/fail, so
    /// no separate status token is needed next to it.
    /// </summary>
    public static string Caption(TestResult result) => result switch
    {
        TestResult.NotLeaky => "No leak detected",
        TestResult.Leaky => "Leak detected",
        TestResult.Timeout => "Timeout",
        _ => result.ToString(),
    };
}

/// <summary>
/// One readable value tile of a parameter card — plain text, never a
/// spinner, so the chosen numbers read as what they are.
/// </summary>
public sealed record IpTesterValueTile(string Label, string Value, string Unit);

/// <summary>
/// A named stack of value tiles for one measurement parameter set
/// (Pressure or Vacuum).
/// </summary>
public sealed record IpTesterParameterGroup(
    string Title,
    IBrush Accent,
    IReadOnlyList<IpTesterValueTile> Values)
{
    /// <summary>
    /// Parameters are stored in pascals and shown in mBar; 100 Pa is 1 mBar, so a target of 25050
    /// Pa reads as "250.5".
    /// </summary>
    private const float PascalPerMillibar = 100f;

    /// <summary>
    /// Builds the readable tile set for a pressure parameter block, the
    /// values formatted for the IP-Tester's mBar display.
    /// </summary>
    public static IpTesterParameterGroup FromPressure(PressureParameters parameters) =>
        Create("Pressure", IpTesterPalette.Pressure,
            parameters.TargetValuePa, parameters.MaxLeakagePa,
            parameters.HoldTimeSeconds, parameters.TimeoutSeconds);

    /// <summary>
    /// Builds the tile set for a vacuum parameter block. The recorded
    /// target is negative; the tile may show its magnitude, the minus sign
    /// then being implied by the Vacuum mode.
    /// </summary>
    public static IpTesterParameterGroup FromVacuum(VacuumParameters parameters, bool asMagnitude = false) =>
        Create("Vacuum", IpTesterPalette.Vacuum,
            asMagnitude ? System.Math.Abs(parameters.TargetValuePa) : parameters.TargetValuePa,
            parameters.MaxLeakagePa,
            parameters.HoldTimeSeconds, parameters.TimeoutSeconds);

    /// <summary>
    /// The groups a mode runs — Pressure and Vacuum tests show their own,
    /// Automatic shows the two stages it will run, dehumidifying none.
    /// </summary>
    public static IReadOnlyList<IpTesterParameterGroup> ForMode(
        TestMode mode,
        PressureParameters pressure,
        VacuumParameters vacuum,
        bool vacuumAsMagnitude = false)
    {
        // Auto adds Pressure before Vacuum, the order the tiles appear in; Dehumidify matches
        // neither test and yields an empty list.
        var groups = new List<IpTesterParameterGroup>();
        if (mode is TestMode.Pressure or TestMode.Auto)
            groups.Add(FromPressure(pressure));
        if (mode is TestMode.Vacuum or TestMode.Auto)
            groups.Add(FromVacuum(vacuum, vacuumAsMagnitude));
        return groups;
    }

    /// <summary>
    /// The "0.#" format keeps at most one decimal and drops a trailing zero, so 30 s reads "30" and
    /// 12.25 s reads "12.2" or "12.3" after rounding.
    /// </summary>
    private static IpTesterParameterGroup Create(
        string title,
        IBrush accent,
        float targetPa,
        float leakagePa,
        float holdSeconds,
        float timeoutSeconds) => new(title, accent,
    [
        new IpTesterValueTile("Target", $"{targetPa / PascalPerMillibar:0.#}", "mBar"),
        new IpTesterValueTile("Max. leakage", $"{leakagePa / PascalPerMillibar:0.#}", "mBar"),
        new IpTesterValueTile("Hold time", $"{holdSeconds:0.#}", "s"),
        new IpTesterValueTile("Timeout", $"{timeoutSeconds:0.#}", "s"),
    ]);
}
