/*
 * Presents several selected CObjects as one object whose properties stand for all of them.
 * BuildProxy takes the first item as a template and copies its properties. For each later item it
 * drops properties the items do not share and flags differing values as IsVarious. It also tracks
 * the common Type, a shared or "<Various>" name, and whether the models differ. The constructor's
 * subscriptions keep the two sides in sync: proxy edits go out to every item, item edits come back
 * and recompute IsVarious, and non-value member changes go out through OnPropertyAdded.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Core;
using Core.Ext;
using Core.Reflection;
using DynamicData;
using RDM.FTC;

namespace DeviceModel.Model;

/// <summary>
/// Reflects object state when multiple objects are selected
/// </summary>
public class CGroupProxy : CObject
{
    /// <summary>
    /// Holds the composite returned by BuildProxy when Rebuild runs; disposing it calls base.Clear,
    /// removing the proxy properties built last time.
    /// </summary>
    protected IDisposable ProxyCleanup;
    /// <summary>
    /// Keyed by property name so OnPropertyRemoved can find and dispose the member-change
    /// subscription made in OnPropertyAdded.
    /// </summary>
    private   Dictionary<string, IDisposable> PropertySubscriptions = new();

    /// <summary>
    /// The common type of the grouped objects, or null when their types differ.
    /// </summary>
    public Type Type;

    /// <summary>
    /// The items property.
    /// </summary>
    [Internal]
    public IProperty<SourceList<CObject>> ItemsProperty;

    /// <summary>
    /// Gets or sets the grouped objects.
    /// </summary>
    [Internal]
    public SourceList<CObject> Items
    {
        get => ItemsProperty.Value;
        set => ItemsProperty.Value = value;
    }

    /// <summary>
    /// The heterogenous models property.
    /// </summary>
    public IProperty<bool> HeterogenousModelsProperty;

    /// <summary>
    /// Reentrancy flag, 0 when idle and 1 while Rebuild runs, changed only through Interlocked.
    /// </summary>
    private int RebuildRunning;

    /// <summary>
    /// Gets or sets a value indicating whether the grouped objects are of different models.
    /// </summary>
    public bool HeterogenousModels
    {
        get => HeterogenousModelsProperty.Value;
        set => HeterogenousModelsProperty.Value = value;
    }

    /// <summary>
    /// The is locked property.
    /// </summary>
    [Internal]
    public IProperty<bool> IsLockedProperty;

    /// <summary>
    /// Gets or sets a value indicating whether this instance is locked.
    /// </summary>
    [Internal]
    public bool IsLocked
    {
        get => IsLockedProperty.Value;
        set => IsLockedProperty.Value = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref = "CGroupProxy"/> class.
    /// </summary>
    /// <param name = "name">The name.</param>
    public CGroupProxy(string name = "") : base(name)
    {
        ItemsProperty = AddCompileTimeProperty("Items", new SourceList<CObject>());
        HeterogenousModelsProperty = AddCompileTimeProperty("HeterogenousModels", false);
        IsLockedProperty = AddCompileTimeProperty("IsLocked", false);
        Changed.Subscribe
                (
                 p =>
                 {
                     // A various property holds only the first item's value, so pushing it would
                     // overwrite the items' differing values.
                     if (p.IsVarious)
                     {
                         return;
                     }

                     foreach (var c in Items.Items)
                     {
                         c[p.Name] = p.Value;
                     }
                 }
                ).DisposeWith(Disposables);

        // The true flag makes DynamicData also call OnPropertyRemoved for the remaining properties
        // when this subscription is disposed, so the per-property subscriptions are released as
        // well.
        Properties.Connect().OnItemAdded(OnPropertyAdded)
                  .OnItemRemoved(OnPropertyRemoved, true)
                  .Subscribe()
                  .DisposeWith(Disposables);

        // Pulls item changes back into the proxy. If three items hold 50 and one changes to 70,
        // IsHomogenous fails and the proxy property becomes various. When all items hold 70 again,
        // the proxy takes 70 and clears the flag.
        Items.Connect().MergeMany(o => o.Changed).Subscribe(p =>
                                                            {
                                                                var prop = GetProperty(p.Name);
                                                                if (prop is null)
                                                                {
                                                                    return;
                                                                }

                                                                if (IsHomogenous(p))
                                                                {
                                                                    prop.Value     = p.Value;
                                                                    prop.IsVarious = false;
                                                                }
                                                                else
                                                                {
                                                                    prop.IsVarious = true;
                                                                }
                                                            }).DisposeWith(Disposables);
    }

    protected void OnPropertyAdded(IProperty p)
    {
        // Forwards member changes other than the value, looking the member up by name through the
        // IProperty member table and copying its new value onto the same-named property of each
        // item.
        var sub = p.WhenPropertyChanged().Subscribe(name =>
                                                    {
                                                        // Values go through the Changed path instead, and
                                                        // IsVarious describes only the proxy.
                                                        if (name is "Value" or "ValueString" or "IsVarious")
                                                        {
                                                            return;
                                                        }

                                                        var m     = typeof(IProperty).GetMemberTable()[name];
                                                        var value = m.Get(p);
                                                        foreach (var o in Items.Items)
                                                        {
                                                            var prop = o.GetProperty(p.Name);
                                                            if (prop is not null)
                                                            {
                                                                m.Set(prop, value);
                                                            }
                                                        }
                                                    });

        PropertySubscriptions[p.Name] = sub;
    }

    protected void OnPropertyRemoved(IProperty p)
    {
        // Remove returns false for an unknown name, so removing a property without a subscription
        // does nothing.
        if (PropertySubscriptions.Remove(p.Name, out var s))
        {
            s.Dispose();
        }
    }

    /// <summary>
    /// Sets the items.
    /// </summary>
    /// <param name = "items">The items.</param>
    public void SetItems(IEnumerable<CObject> items)
    {
        // Clear disposes the old cleanup and empties Items and the dynamic properties first, so
        // BuildProxy starts from the new items only.
        Clear();
        Items.AddRange(items);
        BuildProxy();
    }

    /// <summary>
    /// Rebuilds the proxy.
    /// </summary>
    public void Rebuild()
    {
        // Sets the flag only if it was 0; a nested or concurrent call sees 1 and returns without
        // rebuilding.
        if (Interlocked.CompareExchange(ref RebuildRunning, 1, 0) == 1)
        {
            return;
        }
        try
        {
            // Disposing first runs base.Clear, so the previous proxy properties are gone before
            // the new build adds its own.
            ProxyCleanup?.Dispose();
            ProxyCleanup = BuildProxy();
        }
        finally
        {
            // Runs even if BuildProxy throws, so a later Rebuild is not blocked forever.
            Interlocked.Exchange(ref RebuildRunning, 0);
        }
    }

    /// <summary>
    /// Clears this instance.
    /// </summary>
    public override void Clear()
    {
        ProxyCleanup?.Dispose();
        Items.Clear();
        DynamicProperties.Clear();
    }

    /// <summary>
    /// Builds the proxy.
    /// </summary>
    /// <returns></returns>
    public IDisposable BuildProxy()
    {
        var c = new CompositeDisposable();

        // Calls base.Clear rather than this Clear, so disposing the result removes proxy
        // properties but keeps Items.
        c.Add(Disposable.Create(() => base.Clear()));
        var i = 0;
        HeterogenousModels = false;
        // Properties left over from an earlier build may still be flagged various; the comparison
        // below starts clean.
        foreach (var p in Properties.Items)
            p.IsVarious = false;
        foreach (var o in Items.Items)
        {
            // The first item is the template whose properties are copied; every later item can
            // only narrow or flag them.
            if (i++ == 0)
            {
                foreach (var p in o)
                {
                    // Skips names already present, such as the constructor's Items,
                    // HeterogenousModels and IsLocked properties.
                    if (GetProperty(p.Name) is not null)
                    {
                        continue;
                    }

                    switch (p.Value)
                    {
                        // Directory values are added by reference under a fixed name rather than
                        // cloned, and are removed once a second item appears.
                        case FTC_Directory dir:
                            AddProperty("FTCDirectory", dir);
                            break;
                        default:
                            // Multi-select properties are cloned with the flag set and share the
                            // original's Meta.
                            var clone = p.Clone(!p.IsSingleSelect);
                            if (!p.IsSingleSelect)
                            {
                                clone.Meta = p.Meta;
                            }

                            AddProperty(clone, p.IsSingleSelect);
                            break;
                    }
                }

                Type     = o.GetType();
                NameProperty.Set(o.Name);
            }
            else
            {
                // Compares with the current proxy name, so any item whose name differs turns it
                // into "<Various>".
                if (!o.Name.Equals(Name))
                {
                    NameProperty.Set("<Various>");
                }

                RemovePropertyByName("FTCDirectory");

                if (Type != o.GetType())
                {
                    Type = null;
                }

                // The first item must implement ITypeEquatable<CObject>, or this cast throws.
                var proxy = (ITypeEquatable<CObject>)Items.Items.First();
                // The |= keeps the flag true once any item is not equivalent to the first;
                // Controller, for example, treats any other Controller as equivalent.
                HeterogenousModels |= !proxy.IsEquivalent(o);

                var proxyProps   = Properties.Items.Select(p => p.Name).Intersect(o.Properties.Items.Select(p => p.Name));

                if (HeterogenousModels)
                {
                    RemovePropertyByName("Update");
                }

                foreach (var p in Properties.Items.FastReverse())
                {
                    // Removes properties the item lacks. When models differ, it also removes
                    // properties carrying the Semantic attribute.
                    if (!proxyProps.Contains(p.Name) || HeterogenousModels && p.Attributes.HasAttribute<Semantic>())
                    {
                        RemoveProperty(p);
                        continue;
                    }

                    // If the first item holds 50 and this one 70, Equals is false and the property
                    // becomes various, and it stays various for the rest of the items. A null
                    // proxy value gives null here, not false, so it never flags.
                    p.IsVarious = p.IsVarious || p.Value?.Equals(o[p.Name]) == false;
                }
            }
        }

        return c;
    }

    /// <summary>
    /// Same rule as the constructor's Changed handler: a various property is not written to the
    /// items.
    /// </summary>
    private void PushToItems(IProperty p)
    {
        if (p.IsVarious)
        {
            return;
        }

        foreach (var c in Items.Items)
        {
            c[p.Name] = p.Value;
        }
    }

    /// <summary>
    /// Same logic as the constructor's item-change handler, for a single changed item property.
    /// </summary>
    private void UpdateFromItem(IProperty p)
    {
        var prop = GetProperty(p.Name);
        if (prop is null)
        {
            return;
        }

        if (IsHomogenous(p))
        {
            prop.Value     = p.Value;
            prop.IsVarious = false;
            return;
        }

        prop.IsVarious = true;
    }

    /// <summary>
    /// Determines whether [is homogenous] [the specified p].
    /// </summary>
    /// <param name = "p">The p.</param>
    /// <returns>
    ///   <c>true</c> if [is homogenous] [the specified p]; otherwise, <c>false</c>.
    /// </returns>
    protected bool IsHomogenous(IProperty p)
    {
        var items = Items.Items;

        // With zero or one item the value counts as shared. The static Equals treats two nulls as
        // equal and a null against a value as different.
        return items.Count <= 1 || items.All(o => Equals(o[p.Name], p.Value));
    }
}
