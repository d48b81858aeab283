/*
 * Carries an RDM packet's header bytes and the body from byte 24 on; the serializer writes a
 * RdmVersion of 0 as 1.
 */
namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtRdm packet.
/// </summary>
public class ArtRdmPacket : ArtNetPacket
{
    public byte RdmVersion { get; init; }
    public byte Net { get; init; }
    public byte Command { get; init; }
    public byte SubUni { get; init; }
    public byte[] RdmData { get; init; } = Array.Empty<byte>();

    public ArtRdmPacket() : base(ArtNetOpCode.OpRdm) { }
}
