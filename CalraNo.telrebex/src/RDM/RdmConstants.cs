/*
 * Gives RDM message fields named C# enums and puts packet limits and start codes in a static
 * class, so code can cast raw wire values to these types and back. Each enum states its underlying
 * type to match the width of its field: one byte for most, and ushort for NACK reasons and product
 * categories. In C#, casting a value that is not listed does not throw. It gives an unnamed enum
 * value, so code reading device data needs a default case or an Enum.IsDefined check.
 */
namespace CalraNo.telrebex.RDM;

/// <summary>RDM command class values transmitted on the wire.</summary>
public enum RdmCommandClass : byte
{
    /// <summary>
    /// Each response class is its command class plus one, so a low nibble of 1 marks a response:
    /// GET 0x20 gets 0x21, SET 0x30 gets 0x31.
    /// </summary>
    DiscoveryCommand = 0x10,
    DiscoveryCommandResponse = 0x11,
    GetCommand = 0x20,
    GetCommandResponse = 0x21,
    SetCommand = 0x30,
    SetCommandResponse = 0x31
}

/// <summary>RDM packet and value limits.</summary>
public static class RdmConstants
{
    /// <summary>Start Code used for all RDM packets (E1.20).</summary>
    public const byte ScRdm = 0xCC;

    /// <summary>Sub-Start Code for RDM packets (E1.20).</summary>
    public const byte ScSubMessage = 0x01;

    /// <summary>Minimum packet length including checksum (E1.20).</summary>
    public const int MinPacketLength = 26;

    /// <summary>Maximum Parameter Data length (E1.20).</summary>
    public const int MaxParameterDataLength = 231;

    /// <summary>Maximum entire message length (E1.20).</summary>
    public const int MaxMessageLength = 255;

    /// <summary>Sub-Device number for the root device.</summary>
    public const ushort SubDeviceRoot = 0x0000;

    /// <summary>Sub-Device number for all-sub-device messages.</summary>
    public const ushort SubDeviceAllCall = 0xFFFF;

    /// <summary>Maximum Sub-Device number per limits table.</summary>
    public const ushort SubDeviceMax = 512;
}

/// <summary>Response types returned in RESPONSE_TYPE field.</summary>
public enum RdmResponseType : byte
{
    Ack = 0x00,
    /// <summary>
    /// Under E1.20, AckTimer returns a delay instead of data, so the controller asks again later.
    /// AckOverflow means the data did not fit one response, so repeated requests fetch the rest.
    /// </summary>
    AckTimer = 0x01,
    NackReason = 0x02,
    AckOverflow = 0x03
}

/// <summary>RDM parameter data field types.</summary>
public enum RdmDataType : byte
{
    NotDefined = 0x00,
    BitField = 0x01,
    Ascii = 0x02,
    /// <summary>
    /// Byte, word and dword types take one, two and four bytes of parameter data. Each unsigned
    /// code is followed by its signed partner, so UnsignedWord 0x05 pairs with SignedWord 0x06.
    /// </summary>
    UnsignedByte = 0x03,
    SignedByte = 0x04,
    UnsignedWord = 0x05,
    SignedWord = 0x06,
    UnsignedDword = 0x07,
    SignedDword = 0x08
}

/// <summary>RDM sensor types.</summary>
public enum RdmSensorType : byte
{
    Temperature = 0x00,
    Voltage = 0x01,
    Current = 0x02,
    Frequency = 0x03,
    Resistance = 0x04,
    Power = 0x05,
    Mass = 0x06,
    Length = 0x07,
    Area = 0x08,
    Volume = 0x09,
    Density = 0x0A,
    Velocity = 0x0B,
    Acceleration = 0x0C,
    Force = 0x0D,
    Energy = 0x0E,
    Pressure = 0x0F,
    Time = 0x10,
    Angle = 0x11,
    PositionX = 0x12,
    PositionY = 0x13,
    PositionZ = 0x14,
    AngularVelocity = 0x15,
    LuminousIntensity = 0x16,
    LuminousFlux = 0x17,
    Illuminance = 0x18,
    ChrominanceRed = 0x19,
    ChrominanceGreen = 0x1A,
    ChrominanceBlue = 0x1B,
    Contacts = 0x1C,
    Memory = 0x1D,
    Items = 0x1E,
    Humidity = 0x1F,
    Counter16Bit = 0x20,
    /// <summary>
    /// Codes 0x21 to 0x7E have no name, so a sensor reporting one of them casts to an unnamed
    /// value, not to Other.
    /// </summary>
    Other = 0x7F
}

/// <summary>RDM sensor units (0x00–0x1C).</summary>
public enum RdmSensorUnit : byte
{
    None = 0x00,
    Centigrade = 0x01,
    VoltsDc = 0x02,
    VoltsAcPeak = 0x03,
    VoltsAcRms = 0x04,
    AmpereDc = 0x05,
    AmpereAcPeak = 0x06,
    AmpereAcRms = 0x07,
    Hertz = 0x08,
    Ohm = 0x09,
    Watt = 0x0A,
    Kilogram = 0x0B,
    Meters = 0x0C,
    MetersSquared = 0x0D,
    MetersCubed = 0x0E,
    KilogramsPerMeterCubed = 0x0F,
    MetersPerSecond = 0x10,
    MetersPerSecondSquared = 0x11,
    Newton = 0x12,
    Joule = 0x13,
    Pascal = 0x14,
    Second = 0x15,
    Degree = 0x16,
    Steradian = 0x17,
    Candela = 0x18,
    Lumen = 0x19,
    Lux = 0x1A,
    Ire = 0x1B,
    /// <summary>
    /// Units run without gaps up to 0x1C, so any byte above it lies outside this enum.
    /// </summary>
    Byte = 0x1C
}

/// <summary>RDM power states.</summary>
public enum RdmPowerState : byte
{
    FullOff = 0x00,
    Shutdown = 0x01,
    Standby = 0x02,
    /// <summary>
    /// Normal is 0xFF, not the next value after Standby, so bytes 0x03 to 0xFE are not named power
    /// states.
    /// </summary>
    Normal = 0xFF
}

/// <summary>RDM lamp states.</summary>
public enum RdmLampState : byte
{
    Off = 0x00,
    On = 0x01,
    Strike = 0x02,
    Standby = 0x03,
    NotPresent = 0x04,
    Error = 0x7F
}

/// <summary>RDM lamp on modes.</summary>
public enum RdmLampOnMode : byte
{
    Off = 0x00,
    Dmx = 0x01,
    On = 0x02,
    AfterCal = 0x03
}

/// <summary>RDM status types used in status messages.</summary>
public enum RdmStatusType : byte
{
    None = 0x00,
    GetLastMessage = 0x01,
    Advisory = 0x02,
    Warning = 0x03,
    Error = 0x04,
    /// <summary>
    /// Each cleared type is its active type plus 0x10: Advisory 0x02 becomes 0x12 and Error 0x04
    /// becomes 0x14. Masking with 0x0F gives back the base level.
    /// </summary>
    AdvisoryCleared = 0x12,
    WarningCleared = 0x13,
    ErrorCleared = 0x14
}

/// <summary>RDM NACK reason codes.</summary>
public enum RdmNackReason : ushort
{
    /// <summary>
    /// Reason codes take two bytes on the wire. UnknownPid is zero, so it is also the default value
    /// of an unset field.
    /// </summary>
    UnknownPid = 0x0000,
    FormatError = 0x0001,
    HardwareFault = 0x0002,
    ProxyReject = 0x0003,
    WriteProtect = 0x0004,
    UnsupportedCommandClass = 0x0005,
    DataOutOfRange = 0x0006,
    BufferFull = 0x0007,
    PacketSizeUnsupported = 0x0008,
    SubDeviceOutOfRange = 0x0009,
    ProxyBufferFull = 0x000A
}

/// <summary>RDM product category codes.</summary>
public enum RdmProductCategory : ushort
{
    NotDeclared = 0x0000,
    /// <summary>
    /// The high byte names the group and the low byte the subtype, with 0xFF as the group's
    /// catch-all: 0x0102 is group 0x01 Fixture, subtype 0x02 moving yoke.
    /// </summary>
    Fixture = 0x0100,
    FixtureFixed = 0x0101,
    FixtureMovingYoke = 0x0102,
    FixtureMovingMirror = 0x0103,
    FixtureOther = 0x01FF,
    FixtureAccessory = 0x0200,
    FixtureAccessoryColor = 0x0201,
    FixtureAccessoryYoke = 0x0202,
    FixtureAccessoryMirror = 0x0203,
    FixtureAccessoryEffect = 0x0204,
    FixtureAccessoryBeam = 0x0205,
    FixtureAccessoryOther = 0x02FF,
    Projector = 0x0300,
    ProjectorFixed = 0x0301,
    ProjectorMovingYoke = 0x0302,
    ProjectorMovingMirror = 0x0303,
    ProjectorOther = 0x03FF,
    Atmospheric = 0x0400,
    AtmosphericEffect = 0x0401,
    AtmosphericPyro = 0x0402,
    AtmosphericOther = 0x04FF,
    Dimmer = 0x0500,
    DimmerAcIncandescent = 0x0501,
    DimmerAcFluorescent = 0x0502,
    DimmerAcColdcathode = 0x0503,
    DimmerAcNondim = 0x0504,
    DimmerAcElv = 0x0505,
    DimmerAcOther = 0x0506,
    DimmerDcLevel = 0x0507,
    DimmerDcPwm = 0x0508,
    DimmerCsLed = 0x0509,
    DimmerOther = 0x05FF,
    Power = 0x0600,
    PowerControl = 0x0601,
    PowerSource = 0x0602,
    PowerOther = 0x06FF,
    Scenic = 0x0700,
    ScenicDrive = 0x0701,
    ScenicOther = 0x07FF,
    Data = 0x0800,
    DataDistribution = 0x0801,
    DataConversion = 0x0802,
    DataOther = 0x08FF,
    Av = 0x0900,
    AvAudio = 0x0901,
    AvVideo = 0x0902,
    AvOther = 0x09FF,
    Monitor = 0x0A00,
    MonitorAcLinePower = 0x0A01,
    MonitorDcPower = 0x0A02,
    MonitorEnvironmental = 0x0A03,
    MonitorOther = 0x0AFF,
    /// <summary>
    /// The Control and Test groups start at 0x70, not after 0x0A, and Other at 0x7FFF ends the
    /// range.
    /// </summary>
    Control = 0x7000,
    ControlController = 0x7001,
    ControlBackupDevice = 0x7002,
    ControlOther = 0x70FF,
    Test = 0x7100,
    TestEquipment = 0x7101,
    TestEquipmentOther = 0x71FF,
    Other = 0x7FFF
}

/// <summary>RDM slot types.</summary>
public enum RdmSlotType : byte
{
    Primary = 0x00,
    SecFine = 0x01,
    SecTiming = 0x02,
    SecSpeed = 0x03,
    SecControl = 0x04,
    SecIndex = 0x05,
    SecRotation = 0x06,
    SecIndexRotate = 0x07,
    /// <summary>
    /// Secondary types run from 0x01 to 0x07 and SecUndefined is 0xFF, so 0x08 to 0xFE have no
    /// name.
    /// </summary>
    SecUndefined = 0xFF
}

/// <summary>RDM unit prefixes.</summary>
public enum RdmUnitPrefix : byte
{
    None = 0x00,
    Deci = 0x01,
    Centi = 0x02,
    Milli = 0x03,
    Micro = 0x04,
    Nano = 0x05,
    Pico = 0x06,
    Fempto = 0x07,
    Atto = 0x08,
    Zepto = 0x09,
    Yocto = 0x0A,
    /// <summary>
    /// Multiples are the sub-multiples plus 0x10: Deci 0x01 pairs with Deca 0x11 and Milli 0x03
    /// with Kilo 0x13. The high nibble shows whether a prefix divides or multiplies.
    /// </summary>
    Deca = 0x11,
    Hecto = 0x12,
    Kilo = 0x13,
    Mega = 0x14,
    Giga = 0x15,
    Terra = 0x16,
    Peta = 0x17,
    Exa = 0x18,
    Zetta = 0x19,
    Yotta = 0x1A
}
