/*
 * Byte on/off value, with Off as 0 and On as 1.
 */
namespace RDM.PID.CompileTime.VelvoVan
{
    public enum ToggleState: byte
    {
        Off = 0,
        On = 1
    }
}
