/*
 * Joins the command class, parameter id and transaction number with colons into one identifier
 * string.
 */
namespace RDM.Ext;

public static class IRDMPacketExt
{
    public static string PacketId(this IRDMPacket p)
    {
        return $"{p.CommandClass}:{p.ParameterId}:{p.TransactionNumber}";
    }
}
