/*
 * Compile-time Metalama aspect that relates the types of the target assembly by comparing their
 * base types and writes its findings into the generated code as comment lines. BuildAspect runs
 * Prescan, which fills AllTypes and SubTypeMap. Prescan then pairs every candidate type with every
 * other and records matches through AddEntry. ToFullName and ToString format the trace lines.
 */
using Metalama.Framework.Aspects;
using Metalama.Framework.Code;
using System.Collections.Generic;

namespace Core.Generator;

public class BuildInheritanceMeta : TypeAspect
{
    protected IAssembly TargetAssembly;
    protected IList<INamedType> AllTypes;
    /// <summary>
    /// Keys are compared with NamedTypeComparer.Instance; each value set holds the types recorded
    /// under that key.
    /// </summary>
    protected Dictionary<INamedType, HashSet<INamedType>> SubTypeMap = new Dictionary<INamedType, HashSet<INamedType>>(NamedTypeComparer.Instance);

    [CompileTime]
    protected void AddEntry(INamedType parent, INamedType child)
    {
        // For a generic parent and a child with a different name, the child is replaced when
        // BelongsToGeneric finds a type for it. The replacement is the first generic argument of
        // that type's base.
        INamedType invar = child;
        if(parent.IsGeneric)
        {
            if(parent?.Name != child?.Name)
            {
                var tg = child.BelongsToGeneric();
                if (tg != null)
                {
                    invar = tg?.BaseType.GenericArguments[0] as INamedType ?? child;
                }
            }
        }

        // The set is created on first use and written back, which keeps one set per parent; the
        // set drops repeated entries.
        var list = SubTypeMap.TryGetValue(parent, out var val) ? val : new HashSet<INamedType>();
        SubTypeMap[parent] = list;
        list.Add(invar);
    }

    [CompileTime]
    protected void Prescan()
    {
        TargetAssembly = meta.Target.Assembly;

        var C = TargetAssembly
            .DescendantsAndSelf()
            .OfType<INamedType>()
            .Where(t => !t.IsAbstract)
            .ToList();

        // Uses the assembly's non-abstract, named Types when there are any; otherwise it uses all
        // non-abstract named types found among the assembly's descendants.
        AllTypes = TargetAssembly.Types.Count() > 0
                    ? TargetAssembly.Types
                        .Where(t => !t.IsAbstract && (t.Name?.Length != 0))
                        .ToList()
                    : C;

        foreach (var type in AllTypes)
        {
            // Emits one trace comment line per candidate type.
            meta.InsertCompileTimeCode($"//******************={ToFullName(type)}");
        }

        foreach (var parentType in AllTypes)
        {
                // A parent whose base is missing, is named Object or is in the System namespace
                // gets no entries, but still gets a summary line.
                bool isRoot = parentType.BaseType == null || parentType.BaseType?.Name == "Object" || parentType.BaseType?.Namespace == "System";
                if (!isRoot)
                {
                    var baseT = parentType.BaseType?.BelongsToGeneric();
                    baseT = baseT != null ? baseT : parentType.BaseType;
                    foreach (var childType in AllTypes)
                    {
                        var derivedT = childType.BaseType?.BelongsToGeneric();
                        derivedT = derivedT != null ? derivedT : childType.BaseType;
                        var derivsT = childType.BelongsToGeneric();
                        if (derivedT is INamedType && baseT is INamedType)
                        {
                            meta.InsertCompileTimeCode($"//***Comparing  {derivedT} vs {baseT} {derivedT.Equals(baseT)} ");

                            // A child is recorded under a parent when both have the same base
                            // type. Since the parent is also in AllTypes, a parent with a non-root
                            // base is recorded under itself.
                            if (derivedT.Equals(baseT))
                            {
                                AddEntry(parentType, childType);
                            }

                            // When the parent's base is generic, a child also counts if the first
                            // generic argument of its generic type's base equals baseT or matches
                            // it under TypeExt.Compare.
                            if (parentType.BaseType.IsGeneric == true)
                            {
                                if (derivsT?.BaseType?.GenericArguments.Count > 0 && derivsT.BaseType.GenericArguments[0] != null)
                                {
                                    if (derivsT.BaseType.GenericArguments[0].Equals(baseT))
                                    {
                                        AddEntry(parentType, childType);
                                    }
                                    else if (TypeExt.Compare(derivsT.BaseType.GenericArguments[0], baseT))
                                    {
                                        AddEntry(parentType, childType);
                                    }
                                }
                            }
                        }
                    }
                }
                // A parent with no entries shows as "[NULL]" in its summary line.
                SubTypeMap.TryGetValue(parentType, out var m);
                var r = ToString(m);
                meta.InsertCompileTimeCode($"//>>>>{ToFullName(parentType)}[{r}]");
            }
    }

    public override void BuildAspect(IAspectBuilder<INamedType> builder)
    {
        Prescan();
    }

    [CompileTime]
    protected string ToFullName(INamedType t)
    {
        return $"{t.Namespace}.{t.Name}";
    }

    protected string ToString(HashSet<INamedType> types)
    {
        return types == null ? "NULL" : string.Join(", ", types.Select(ToFullName));
    }

}
