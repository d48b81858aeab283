/*
 * Holds a typed value behind the untyped IValueContainer interface. DefaultContainer stores the
 * value in an auto-property. MemberContainer reads and writes it through an IMember on a target
 * object, so it holds no copy of its own.
 */
using System.Diagnostics.CodeAnalysis;
using Core.Generator;
using Core.Misc;
using Core.Reflection;

namespace Core;

[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public abstract class ValueContainer<T> : IValueContainer
{
    object? IValueContainer.Value
    {
        get => Value;
        // A value that is not convertible to T makes this cast throw.
        set => Value = (T?)value;
    }

    public Type ValueType => typeof(T);

    public override string? ToString()
    {
        return Value?.ToString();
    }

    public abstract T? Value { get; set; }
}

[SuppressMessage( "ReSharper", "MemberCanBePrivate.Global" )]
public class DefaultContainer<T> : ValueContainer<T>
{
    public DefaultContainer(T? initialValue = default)
    {
        Value = initialValue;
    }

    public override T? Value { get; set; }

    public override string? ToString()
    {
        return Value?.ToString();
    }
}

[SuppressMessage( "ReSharper", "MemberCanBePrivate.Global" )]
public class MemberContainer<T>( object? o, IMember f ) : ValueContainer<T>
{
    protected object? _o = o;
    protected IMember _f = f;

    public override T? Value
    {
        // Whatever the member returns on _o is cast to T on every read, so changes to the
        // underlying object show up immediately.
        get => (T)_f.Get(_o)!;
        set => _f.Set(_o, value);
    }
}
