/*
 * Property helpers: a check for the archetype category in metadata, and a byte size taken from the
 * property's value type.
 */
namespace Core.Ext;

public static class IPropertyExt
{
    /// <summary>
    /// True only when Meta is present and its categories lack "ARCHETYPE"; a null Meta compares
    /// null with false and gives false.
    /// </summary>
    public static bool IsAccidential(this IProperty p) => p.Meta
        ?.Categories
        .Contains("ARCHETYPE") == false;

    public static long SizeOf(this IProperty p) => TypeExt.SizeOf(p.ValueType);
}
