/*
 * Byte setting for how the network signal is routed relative to XLR, numbered 0 to 2.
 */
namespace RDM.PID.CompileTime.VelvoVan
{
    public enum ENetworkSignalRouting : byte
    {
        SendToXLR = 0,
        BackupByXLR = 1,
        ReceiveOnly = 2
    }
}
