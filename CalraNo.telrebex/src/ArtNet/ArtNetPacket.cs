namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Base class for all ArtNet packets.
/// </summary>
public abstract class ArtNetPacket
{
    /// <summary>
    /// Fixed at construction. ProtocolVersion 0 lets the serializer use its default.
    /// </summary>
    public ArtNetOpCode OpCode { get; }
    public ushort ProtocolVersion { get; init; }

    protected ArtNetPacket(ArtNetOpCode opCode)
    {
        OpCode = opCode;
    }
}
