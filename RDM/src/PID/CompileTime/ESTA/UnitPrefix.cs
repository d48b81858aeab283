/*
 * Byte metric prefixes: 1 to 10 are fractional prefixes from Deci downward, 17 to 26 are
 * multipliers from Deca upward, and 11 to 16 are unused.
 */
namespace RDM.PID.CompileTime.ESTA
{
    public enum UnitPrefix: byte
    {
        None = 0,
        Deci = 1,
        Centi = 2,
        Milli = 3,
        Micro = 4,
        Nano = 5,
        Pico = 6,
        Fempto = 7,
        Atto = 8,
        Zepto = 9,
        Yocto = 10,
        /// <summary>
        /// Every multiplier has bit 0x10 set and no fraction does, so Kilo at 19 is 0x13 while
        /// Milli at 3 is 0x03.
        /// </summary>
        Deca = 17,
        Hecto = 18,
        Kilo = 19,
        Mega = 20,
        Giga = 21,
        Terra = 22,
        Peta = 23,
        Exa = 24,
        Zetta = 25,
        Yotta = 26
    }
}
