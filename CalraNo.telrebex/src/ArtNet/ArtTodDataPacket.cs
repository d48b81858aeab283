/*
 * Holds a table-of-devices reply. Uids has exactly UidCount six-byte entries, zero-filled where
 * the payload ended early, and UidTotal is read big-endian.
 */
namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtTodData packet.
/// </summary>
public class ArtTodDataPacket : ArtNetPacket
{
    public byte RdmVersion { get; init; }
    public byte Port { get; init; }
    public byte BindIndex { get; init; }
    public byte Net { get; init; }
    public byte CommandResponse { get; init; }
    public byte Address { get; init; }
    public ushort UidTotal { get; init; }
    public byte BlockCount { get; init; }
    public byte UidCount { get; init; }
    public byte[][] Uids { get; init; } = Array.Empty<byte[]>();

    public ArtTodDataPacket() : base(ArtNetOpCode.OpTodData) { }
}
