/*
 * Carries the node fields that ParsePollReply reads at fixed offsets; each keeps its default
 * (IPAddress.None, zero, empty string or empty array) when the payload ends before it. Byte arrays
 * are copies of slices: PortTypes and OutputUniverses hold four bytes, MacAddress six.
 */
using System.Net;

namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtPollReply packet.
/// </summary>
public class ArtPollReplyPacket : ArtNetPacket
{
    public IPAddress NodeIP { get; init; } = IPAddress.None;
    public ushort Port { get; init; }
    public ushort FirmwareVersion { get; init; }
    public byte NetSwitch { get; init; }
    public byte SubSwitch { get; init; }
    public ushort OemCode { get; init; }
    public ushort ManufacturerCode { get; init; }
    public string ShortName { get; init; } = string.Empty;
    public string LongName { get; init; } = string.Empty;
    public ushort PortCount { get; init; }
    public byte[] PortTypes { get; init; } = Array.Empty<byte>();
    public byte[] OutputUniverses { get; init; } = Array.Empty<byte>();
    public byte[] MacAddress { get; init; } = Array.Empty<byte>();
    public IPAddress BindIP { get; init; } = IPAddress.None;
    public byte BindIndex { get; init; }

    public ArtPollReplyPacket() : base(ArtNetOpCode.OpPollReply) { }
}
