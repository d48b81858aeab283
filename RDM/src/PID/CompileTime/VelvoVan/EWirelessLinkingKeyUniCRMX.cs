/*
 * Four universe letters, B, D, F and H, stored as bytes 0 to 3 rather than their alphabet
 * positions.
 */
namespace RDM.PID.CompileTime.VelvoVan
{
    public enum EWirelessLinkingKeyUniCRMX : byte
    {
        B = 0,
        D = 1,
        F = 2,
        H = 3
    }
}
