using CalraNo.solmelor.Protocol;

namespace CalraNo.solmelor;

/// <summary>
/// Serial port and timing settings of an <see cref="IpTesterClient"/>. The line is always 8 data
/// bits, no parity and 1 stop bit.
/// </summary>
public sealed class IpTesterConnectionOptions
{
    /// <summary>Name of the serial port, e.g. <c>COM3</c>.</summary>
    public string PortName { get; set; } = string.Empty;

    public int BaudRate { get; set; } = ProtocolConstants.DefaultBaudRate;

    /// <summary>Time allowed for a complete response frame.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Time allowed for the response to the firmware finish request, which verifies the whole image.</summary>
    public TimeSpan FirmwareFinishTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Whether responses with an older transaction ID are skipped instead of raising a protocol error.</summary>
    public bool DiscardStaleResponses { get; set; } = true;

    public IpTesterConnectionOptions Clone() => (IpTesterConnectionOptions)MemberwiseClone();
}
