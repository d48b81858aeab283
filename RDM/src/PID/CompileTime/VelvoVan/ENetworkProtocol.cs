/*
 * Byte selector between the two listed network protocols, 0 or 1.
 */
namespace RDM.PID.CompileTime.VelvoVan
{
    public enum ENetworkProtocol: byte
    {
        ArtNet = 0,
        sACN = 1
    }
}
