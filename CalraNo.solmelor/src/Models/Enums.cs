namespace CalraNo.solmelor.Models;

public enum TestMode : byte
{
    Pressure = 1,
    Vacuum = 2,
    PressureAndVacuum = 3,
    Dehumidify = 4,
    // The name the app uses: Auto runs pressure and vacuum.
    Auto = PressureAndVacuum
}

public enum DeviceStatus : byte
{
    Idle = 1,
    Pressuring = 2,
    Vacuuming = 3,
    Hold = 4,
    Dehumidify = 5,
    Stabilize = 6,
    // Names the app uses for the same states (its stage stepper keys the hold phase to Ok and dehumidifying to OverheatProtection).
    Ready = Idle, Preparing = Pressuring, Pressure = Pressuring, Creating = Vacuuming, Vacuum = Vacuuming,
    Holding = Hold, Ok = Hold, Dehumidifying = Dehumidify, OverheatProtection = Dehumidify, PressureHold = Stabilize, Stabilization = Stabilize
}

public enum TestResult : byte
{
    Ok = 1,
    Ng = 2,
    Ot = 3,
    NotLeaky = Ok, Leaky = Ng, Timeout = Ot
}

public enum ReceiveStatus : byte
{
    Ok = 1,
    Nok = 2,
    Success = Ok,
    /// <summary>Not sent by the device: the app's value for a command that got no answer.</summary>
    Timeout = 0xFF
}

public enum ControlButton : byte
{
    Up = 1,
    Down = 2,
    Menu = 3,
    Enter = 4
}

/// <summary>
/// Values 1 to 4 are device faults; 32 and up report frame or request errors.
/// </summary>
public enum IpTesterErrorCode : byte
{
    NoPressureChange = 1,
    PressureBuildTimeout = 2,
    VacuumBuildTimeout = 3,
    SensorError = 4,
    /// <summary>
    /// Values from here on match the frame checks: header, length, version, type, data length, CRC,
    /// tail and command.
    /// </summary>
    InvalidFrameHeader = 32,
    InvalidFrameLength = 33,
    UnsupportedProtocolVersion = 34,
    InvalidMessageType = 35,
    DataLengthMismatch = 36,
    CrcError = 37,
    InvalidFrameTail = 38,
    InvalidCommandId = 39,
    InvalidBusinessParameter = 40
}
