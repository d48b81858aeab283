using CalraNo.solmelor.Models;

namespace LanteTra.ViewModels;

/// <summary>Readable texts for the codes of the IP-Tester error log.</summary>
public static class EnumDescriptions
{
    /// <summary>Unknown codes show their number, so a newer firmware's code still reads.</summary>
    public static string Describe(IpTesterErrorCode code) => code switch
    {
        IpTesterErrorCode.NoPressureChange => "No pressure change",
        IpTesterErrorCode.PressureBuildTimeout => "Pressure build-up timeout",
        IpTesterErrorCode.VacuumBuildTimeout => "Vacuum build-up timeout",
        IpTesterErrorCode.SensorError => "Sensor error",
        IpTesterErrorCode.InvalidFrameHeader => "Invalid frame header",
        IpTesterErrorCode.InvalidFrameLength => "Invalid frame length",
        IpTesterErrorCode.UnsupportedProtocolVersion => "Unsupported protocol version",
        IpTesterErrorCode.InvalidMessageType => "Invalid message type",
        IpTesterErrorCode.DataLengthMismatch => "Data length mismatch",
        IpTesterErrorCode.CrcError => "CRC error",
        IpTesterErrorCode.InvalidFrameTail => "Invalid frame tail",
        IpTesterErrorCode.InvalidCommandId => "Invalid command",
        IpTesterErrorCode.InvalidBusinessParameter => "Invalid parameter",
        _ => $"Error {(byte)code}"
    };
}
