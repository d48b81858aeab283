using CalraNo.solmelor.Models;
using System.Diagnostics;

namespace CalraNo.solmelor.Simulation;

/// <summary>Time-based sequence of one simulated pressure and/or vacuum test.</summary>
internal sealed class SimulatedRun
{
    /// <summary>Length of the settling phase between the build-up and the hold phase.</summary>
    private const double StabilizeSeconds = 3.0;

    /// <summary>Idle gap between the two phases of a "pressure and vacuum" run.</summary>
    private const double IdleGapSeconds = 1.5;

    /// <summary>Duration used when the IPT's build-up timeout is not configured.</summary>
    private const double DefaultBuildSeconds = 8.0;

    /// <summary>Duration used when the IPT's hold time is not configured.</summary>
    private const double DefaultHoldSeconds = 10.0;

    /// <summary>Length of the dehumidifying phase used for every other test mode.</summary>
    private const double DehumidifySeconds = 20.0;

    /// <summary>
    /// Started at construction, so the run's timeline begins when Create returns, not when the host
    /// first polls it.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<Segment> _segments;

    /// <summary>Creates a run from the bench operator's settings.</summary>
    /// <param name="leakFactor">Leakage multiplier; above 1 the run ends in a leakage failure.</param>
    public static SimulatedRun Create(string name, TestMode mode, PressureParameters pressure, VacuumParameters vacuum, double leakFactor)
    {
        List<Segment> segments = [];

        switch (mode)
        {
            case TestMode.Pressure:
                AddStage(segments, DeviceStatus.Pressuring, pressure.TargetValuePa, pressure.MaxLeakagePa, pressure.HoldTimeSeconds, pressure.TimeoutSeconds, leakFactor);
                break;
            case TestMode.Vacuum:
                AddStage(segments, DeviceStatus.Vacuuming, vacuum.TargetValuePa, vacuum.MaxLeakagePa, vacuum.HoldTimeSeconds, vacuum.TimeoutSeconds, leakFactor);
                break;
            case TestMode.PressureAndVacuum:
                AddStage(segments, DeviceStatus.Pressuring, pressure.TargetValuePa, pressure.MaxLeakagePa, pressure.HoldTimeSeconds, pressure.TimeoutSeconds, leakFactor);
                // Trace value at the very end of the hold phase, so the idle ramp starts where the
                // pressure stage left off instead of jumping.
                double releaseFrom = segments[^1].Pressure(segments[^1].Duration);
                // Linear release from the last pressure reading to zero over the idle gap, so the
                // vacuum stage starts from atmosphere.
                segments.Add(new Segment(DeviceStatus.Idle, IdleGapSeconds, t => releaseFrom * (1.0 - t / IdleGapSeconds)));
                AddStage(segments, DeviceStatus.Vacuuming, vacuum.TargetValuePa, vacuum.MaxLeakagePa, vacuum.HoldTimeSeconds, vacuum.TimeoutSeconds, leakFactor);
                break;
            default:
                // Test modes without a pressure or vacuum stage are simulated as one flat
                // dehumidifying phase at zero pressure.
                segments.Add(new Segment(DeviceStatus.Dehumidifying, DehumidifySeconds, _ => 0.0));
                break;
        }

        // The outcome is fixed at creation: any leakFactor above 1 gives Ng, exactly 1 still gives
        // Ok.
        return new SimulatedRun(name, mode, segments, leakFactor > 1.0 ? TestResult.Ng : TestResult.Ok);
    }

    private SimulatedRun(string name, TestMode mode, List<Segment> segments, TestResult result)
    {
        Name = name;
        Mode = mode;
        Result = result;
        _segments = segments;
        // Cached once; segments are never changed after construction, so the sum stays valid.
        Total = segments.Sum(segment => segment.Duration);
    }

    public string Name { get; }

    public TestMode Mode { get; }

    /// <summary>Outcome the run produces once it has finished.</summary>
    public TestResult Result { get; }

    /// <summary>Total length of the run, in seconds.</summary>
    public double Total { get; }

    /// <summary>Seconds elapsed since the run was created.</summary>
    public double Elapsed => _clock.Elapsed.TotalSeconds;

    /// <summary>Whether every phase of the run has elapsed.</summary>
    public bool IsFinished => Elapsed >= Total;

    /// <summary>State of the IPT at <paramref name="seconds"/> after the run started.</summary>
    public (DeviceStatus Status, double Time, double Pressure) At(double seconds)
    {
        double start = 0;
        foreach (Segment segment in _segments)
        {
            // Strict less-than hands a boundary instant to the next segment, so each time belongs
            // to exactly one phase.
            if (seconds < start + segment.Duration)
            {
                // Clamps negative input so a trace is never evaluated before its own phase start.
                double local = Math.Max(0, seconds - start);
                return (segment.Status, local, segment.Pressure(local));
            }

            start += segment.Duration;
        }

        // Past the end, or for a negative total, the device reads as idle at zero time and
        // pressure.
        return (DeviceStatus.Idle, 0, 0);
    }

    /// <summary>One phase of the run: a status, a duration and a gauge trace.</summary>
    /// <param name="Pressure">Gauge trace in pascal over the phase, measured from the start of the phase.</param>
    private readonly record struct Segment(DeviceStatus Status, double Duration, Func<double, double> Pressure);

    private static void AddStage(List<Segment> segments, DeviceStatus buildStatus, float target, float maxLeakage, float holdTime, float timeout, double leakFactor)
    {
        // Build-up takes 60% of the timeout, kept within 1..8 s; for example a 20 s timeout gives
        // 12 s, clamped to 8 s, and a 5 s timeout gives 3 s.
        double build = timeout > 0 ? Math.Clamp(timeout * 0.6, 1, DefaultBuildSeconds) : DefaultBuildSeconds;
        double hold = holdTime > 0 ? holdTime : DefaultHoldSeconds;
        // A configured leakage under 50 Pa is raised to 50 Pa, so a hold always shows a visible
        // drift.
        double leak = Math.Max(maxLeakage, 50) * leakFactor;
        // The sign lets the same drift move a positive target down and a negative (vacuum) target
        // up, both towards zero.
        double sign = Math.Sign(target);

        // Build-up, settling and the measured hold phase. During the hold the pressure drifts towards atmosphere
        // by the configured maximum leakage value (at least 50 Pa), scaled by leakFactor.
        segments.Add(new Segment(buildStatus, build, t => target * (t / build)));
        // Adds a 2% half-sine overshoot that starts and ends exactly at the target, so the hold
        // phase begins without a step.
        segments.Add(new Segment(DeviceStatus.Stabilize, StabilizeSeconds, t => target * (1.0 + 0.02 * Math.Sin(Math.PI * t / StabilizeSeconds))));
        // For example, a 2000 Pa target, 100 Pa leakage and leakFactor 1.5 ends the hold at 1850
        // Pa.
        segments.Add(new Segment(DeviceStatus.Hold, hold, t => target - sign * leak * (t / hold)));
    }
}
