/*
 * Opcode values as read from bytes 8-9 of a payload, low byte first; values missing here still
 * cast into this type.
 */
namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Art-Net operation codes.
/// </summary>
public enum ArtNetOpCode : ushort
{
    OpPoll = 0x2000,
    OpPollReply = 0x2100,
    OpDmx = 0x5000,
    OpTodRequest = 0x8000,
    OpTodData = 0x8100,
    OpTodControl = 0x8200,
    OpRdm = 0x8300,
    OpIpProg = 0xF800,
    OpIpProgReply = 0xF900,
}
