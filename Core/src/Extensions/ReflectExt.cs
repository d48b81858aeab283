/*
 * Tells whether attribute T is applied to a member; Attribute.IsDefined also searches inherited
 * declarations.
 */
using System.Reflection;

namespace Core.Extensions;

public static class ReflectExt
{
    public static bool HasAttribute<T>(this MemberInfo a) => Attribute.IsDefined(a, typeof(T));
}
