/*
 * Registers each type of the target assembly in GlobalNamespaceCache under its full name from
 * TypeExt.GetFullName, or under its plain name when that is null. Each entry stores the key, the
 * plain name, the namespace and the type.
 */
using Metalama.Framework.Aspects;
using Metalama.Framework.Code;

namespace Core.Generator;

public class BuildShortNameMeta:  TypeAspect
{
    protected IList<INamedType> AllTypes;

    public override void BuildAspect(IAspectBuilder<INamedType> builder)
    {
        var globalCache = GlobalNamespaceCache.Instance;
        foreach (var x in builder.Target.Assembly.AllTypes())
        {
            var partialName =  x.Name;
            var shortName = TypeExt.GetFullName(x) ?? partialName;
            // The first type seen for a key wins; later types with the same key are skipped.
            if (!globalCache.ContainsKey(shortName))
            {
                globalCache[shortName] = (shortName, partialName, TypeExt.GetNamespace(x, partialName), x);
            }
        }
    }
}
