/*
 * Eight universe letters, A to H, stored as bytes 0 to 7, so B is 1 here but 0 in the four-letter
 * enum.
 */
namespace RDM.PID.CompileTime.VelvoVan
{
    public enum EWirelessLinkingKeyUniCRMX2 : byte
    {
        A = 0,
        B = 1,
        C = 2,
        D = 3,
        E = 4,
        F = 5,
        G = 6,
        H = 7
    }
}
