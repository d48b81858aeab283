/*
 * Byte lamp states numbered 0 to 4 in sequence, with LampError set apart at 0x7F.
 */
namespace RDM.PID.CompileTime.ESTA
{
    public enum ELampState: byte
    {
        LampOff = 0x00,
        LampOn = 0x01,
        LampStrike = 0x02,
        LampIgnite = 0x03,
        LampNotPresent = 0x04,
        LampError = 0x7F,
    }
}
