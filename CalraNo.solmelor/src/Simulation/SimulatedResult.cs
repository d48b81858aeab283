using CalraNo.solmelor.Models;

namespace CalraNo.solmelor.Simulation;

/// <summary>Describes the scenario produced by a simulated run.</summary>
/// <param name="Name">Name shown in the interface.</param>
/// <param name="Mode">Simulated test mode.</param>
/// <param name="Pressure">Pressure test parameters configured on the IPT.</param>
/// <param name="Vacuum">Vacuum test parameters configured on the IPT.</param>
/// <param name="LeakFactor">Simulated leakage multiplier; above 1 the IPT reports a leakage failure.</param>
public sealed record SimulatedResult(string Name, TestMode Mode, PressureParameters Pressure, VacuumParameters Vacuum, double LeakFactor);
