namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtTodControl packet.
/// </summary>
public class ArtTodControlPacket : ArtNetPacket
{
    /// <summary>
    /// No command - ignore.
    /// </summary>
    public const byte CommandNone = 0x00;

    /// <summary>
    /// TOD_FLUSH: Request immediate TOD update.
    /// </summary>
    public const byte CommandFlush = 0x01;

    /// <summary>
    /// Command is expected to be CommandNone or CommandFlush, though any byte is stored.
    /// </summary>
    public byte Net { get; init; }
    public byte Command { get; init; }
    public byte Address { get; init; }

    public ArtTodControlPacket() : base(ArtNetOpCode.OpTodControl) { }
}
