/*
 * Clamps a comparable value into [min, max]: 15.Clamp(0, 10) gives 10, and -3 gives 0.
 */
namespace Core.Ext;

public static class MathExt
{
    public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T> =>
        val.CompareTo(min) < 0
            ? min
            : val.CompareTo(max) > 0
                ? max
                : val;
}
