/*
 * Byte selector between two linking-key modes, 0 and 1, each with its own universe-letter enum.
 */
namespace RDM.PID.CompileTime.VelvoVan
{
    public enum EWirelessLinkingKeyMode: byte
    {
        CRMX = 0x00,
        CRMX2 = 0x01,
    }
}
