/*
 * Byte type of built-in wireless module. None (0) means no module and is the WirelessDmxModule
 * default.
 */
namespace RDM.PID.CompileTime.VelvoVan
{
    public enum EWirelessModuleType: byte
    {
        None = 0,
        TimoRX = 1,
        TimoFX = 2,
        TimoTwo = 3,
    }
}
