namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtNet packet without a dedicated parser.
/// </summary>
public class ArtNetRawPacket : ArtNetPacket
{
    public ushort RawOpCode { get; init; }
    public byte[] Payload { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// The raw value is kept separately because the cast may name no defined enum member.
    /// </summary>
    public ArtNetRawPacket(ushort rawOpCode) : base((ArtNetOpCode)rawOpCode)
    {
        RawOpCode = rawOpCode;
    }
}
