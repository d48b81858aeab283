/*
 * Pairs a group of properties, keyed by group name, with a sort order. The order comes from the
 * static Groups registry, and group names not registered there get int.MaxValue so they sort after
 * registered ones.
 */
using System.Diagnostics.CodeAnalysis;
using Core.Ext;
using DynamicData;
using DynamicData.Binding;

namespace Core;

public class PropertyGroup
{
    [SuppressMessage("CsharpSqr", "CsharpSqr.RsByClass")]
    public static Dictionary<string, PropertyGroup> Groups = new();

    public static PropertyGroup? Get(string name)
    {
        return Groups.Get( name );
    }

    public static PropertyGroup Create(IGroup<IProperty, string> g)
    {
        // The list is taken from the group itself, not copied from the registry.
        var pg = new PropertyGroup
                 {
                     Name  = g.GroupKey,
                     Order = int.MaxValue
                 };
        var foundPg = Get( g.GroupKey );
        if ( foundPg != null )
        {
            pg.Order = foundPg.Order;
        }

        pg.Properties = g.List;
        return pg;
    }

    public string Name { get; set; }
    public int Order { get; set; }

    public IObservableList<IProperty> Properties { get; set; }
}
