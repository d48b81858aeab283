using CalraNo.solmelor.Models;

namespace LanteTra.Models.IpTester;

/// <summary>
/// The manual test parameters of the control page as saved in the settings, pressures in mBar.
/// </summary>
public sealed class IpTesterManualParameters
{
    public TestMode Mode { get; set; } = TestMode.Pressure;

    public float PressureTargetMillibar { get; set; }
    public float PressureMaxLeakageMillibar { get; set; }
    public float PressureHoldTimeSeconds { get; set; }
    public float PressureTimeoutSeconds { get; set; }

    public float VacuumTargetMillibar { get; set; }
    public float VacuumMaxLeakageMillibar { get; set; }
    public float VacuumHoldTimeSeconds { get; set; }
    public float VacuumTimeoutSeconds { get; set; }
}
