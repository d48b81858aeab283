namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtPoll packet.
/// </summary>
public class ArtPollPacket : ArtNetPacket
{
    /// <summary>
    /// Byte 12 on the wire, followed by Priority at byte 13.
    /// </summary>
    public byte TalkToMe { get; init; }
    public byte Priority { get; init; }

    public ArtPollPacket() : base(ArtNetOpCode.OpPoll) { }
}
