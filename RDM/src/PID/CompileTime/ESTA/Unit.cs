/*
 * Byte measurement-unit codes: None is 0, followed by units 1 to 28 without gaps.
 */
namespace RDM.PID.CompileTime.ESTA
{
    public enum Unit: byte
    {
        None = 0,
        Centigrade = 1,
        Volts_DC = 2,
        Volts_AC_Peak = 3,
        Volts_AC_RMS = 4,
        Amps_DC = 5,
        Amps_AC_Peak = 6,
        Amps_AC_RMS = 7,
        Hertz = 8,
        Ohms = 9,
        Watts = 10,
        Kilograms = 11,
        Meters = 12,
        Meters_Squared = 13,
        Meters_Cubed = 14,
        Kilograms_Per_Meter_Cubed = 15,
        Meters_Per_Second = 16,
        Meters_Per_Second_Squared = 17,
        Newtons = 18,
        Joules = 19,
        Pascals = 20,
        Seconds = 21,
        Degrees = 22,
        Steradian = 23,
        Candela = 24,
        Lumens = 25,
        Lux = 26,
        Ire = 27,
        /// <summary>
        /// Bytes is the last code, at 28, so casting 29 or higher gives an unnamed value.
        /// </summary>
        Bytes = 28,
    }
}
