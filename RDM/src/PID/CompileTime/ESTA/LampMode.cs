/*
 * Lamp power-on behaviour: off, from DMX, on, or after calibration, numbered 0 to 3.
 */
namespace RDM.PID.CompileTime.ESTA
{
    public enum LampMode
    {
        LampOnModeOff = 0,
        LampOnModeDmx = 1,
        LampOnModeOn = 2,
        LampOnModeAfterCal = 3,
    }
}
