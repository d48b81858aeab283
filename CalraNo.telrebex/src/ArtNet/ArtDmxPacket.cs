/*
 * Holds the fields read from an Art-Net DMX packet; DataLength is the header's declared length and
 * can exceed the real size of DmxData.
 */
namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtDmx packet.
/// </summary>
public class ArtDmxPacket : ArtNetPacket
{
    public byte Sequence { get; init; }
    public byte Physical { get; init; }
    public ushort Universe { get; init; }
    public ushort DataLength { get; init; }
    public byte[] DmxData { get; init; } = Array.Empty<byte>();

    public ArtDmxPacket() : base(ArtNetOpCode.OpDmx) { }
}
