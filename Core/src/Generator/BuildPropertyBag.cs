/*
 * Metalama aspect that wraps the constructors and properties of a marked type, and of types that
 * inherit the aspect, in templates. Properties tagged with PropertyIgnoreAttribute are left
 * untouched.
 */
using Metalama.Framework.Advising;
using Metalama.Framework.Aspects;
using Metalama.Framework.Code;
using Metalama.Framework.Code.SyntaxBuilders;
using Metalama.Patterns.Memoization;
using System.Collections.Generic;

namespace Core.Generator;

[CompileTime]
public class PropertyIgnoreAttribute : Attribute
{
}

[Inheritable]
public class PropertyBagAttribute : TypeAspect
{
    protected IEnumerable<IProperty> FilterProperties(IPropertyCollection c)
    {
        return c.Where(p => !p.HasAttribute(typeof(PropertyIgnoreAttribute)));
    }

    public override void BuildAspect(IAspectBuilder<INamedType> builder)
    {
        // Only instance constructors are overridden. The template just calls meta.Proceed, so the
        // original constructor body runs unchanged.
        foreach (var constructor in builder.Target.Constructors.Where(c => !c.IsStatic).ToList())
        {
            builder.Advice.Override(constructor, nameof(OverrideConstructorTemplate),
                args: new { properties = FilterProperties(builder.Target.Properties).ToList() });
        }

        foreach (var property in FilterProperties(builder.Target.Properties))
        {
            // The get and set templates read and write the value through the field passed as
            // backingField.
            builder.Advice.OverrideAccessors(property, nameof(GetTemplate), nameof(SetTemplate));
        }
    }

    [Template]
    public void OverrideConstructorTemplate(IEnumerable<IProperty> properties)
    {
        meta.Proceed();
    }

    [Template]
    public object? GetTemplate(IField backingField) => backingField.Value;

    [Template]
    public void SetTemplate(IField backingField, object? value) => backingField.Value = value;

    /// <summary>
    /// Non-generic types use ToString. Generic definitions are spelled with global:: and their
    /// parameter names, for example global::Ns.Map&lt;TKey, TValue&gt;.
    /// </summary>
    public string ToCSharpTypeString(INamedType namedType) => namedType.TypeParameters.Count == 0
                ? namedType.ToString()
                : $"global::{namedType.FullName}<{string.Join(", ", namedType.TypeParameters.Select(p => p.ToString()))}>";

}
