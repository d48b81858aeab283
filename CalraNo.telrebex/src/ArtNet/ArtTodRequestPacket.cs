namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtTodRequest packet.
/// </summary>
public class ArtTodRequestPacket : ArtNetPacket
{
    /// <summary>
    /// TodFull: send the entire table of devices.
    /// </summary>
    public const byte CommandNone = 0x00;

    public byte Net { get; init; }
    public byte Command { get; init; }
    public byte AddCount { get; init; }
    /// <summary>
    /// Only the first AddCount entries (or all, when 0) are sent, capped at 32.
    /// </summary>
    public byte[] Addresses { get; init; } = Array.Empty<byte>();

    public ArtTodRequestPacket() : base(ArtNetOpCode.OpTodRequest) { }
}
