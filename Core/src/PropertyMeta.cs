/*
 * Holds the metadata for a single property, which MetaTable looks up by name and Property<T>
 * consults. Each setting is a property of this bag, created in the constructor, and the plain CLR
 * properties only forward to those fields. Accessing a setting before the constructor has run
 * would therefore dereference a null field. For string settings, a null value lets Property<T>
 * fall back to attributes or the pretty-printed name. Boolean settings are never null, so once a
 * meta exists their values override any attribute.
 */
using Core.Misc;
using System.Collections.Generic;
using Core;

namespace Core;

using System;
using Core.Attributes;
using Core.Avalonia;
using System.ComponentModel;
using System.Linq;

/// <summary>
/// A collection of properties that represent a compound data type.
/// </summary>
public class PropertyMeta : PropertyBag
{
    /// <summary>
    /// Null means Property&lt;T&gt;.ActionName falls back to an ActionName attribute and then to
    /// DisplayName.
    /// </summary>
    [Internal] public IProperty<string> ActionNameProperty;
    [Internal] public IProperty<IEnumerable<string>> CategoriesProperty;

    [Internal] public IProperty<string> DescriptionProperty;
    [Internal] public IProperty<string> DisplayNameProperty;
    [Internal] public IProperty<string> GroupProperty;
    [Internal] public IProperty<string> IconSetProperty;

    /// <summary>
    /// Property&lt;T&gt; returns these directly whenever a meta is found. For example, IsReadOnly
    /// false here hides a ReadOnly attribute on the member.
    /// </summary>
    [Internal] public IProperty<bool> IsAggregateProperty;
    [Internal] public IProperty<bool> IsInternalProperty;
    [Internal] public IProperty<bool> IsReadOnlyProperty;
    [Internal] public IProperty<bool> IsSingleSelectProperty;
    /// <summary>
    /// Defaults to true, so a meta entry leaves a property visible unless this is cleared, an
    /// explicit visibility is set on the property, or a UIHide attribute is present.
    /// </summary>
    [Internal] public IProperty<bool> IsVisibleProperty;

    [Internal] public IProperty<uint> OrderProperty;
    [Internal] public IProperty<string> ShortNameProperty;
    /// <summary>
    /// Settable metadata only; Property&lt;T&gt;.ValueType is taken from the runtime value or T,
    /// not from here.
    /// </summary>
    [Internal] public IProperty<Type> ValueTypeProperty;
    [Internal] public IProperty<WidgetHint> WidgetHintProperty;

    public string DisplayName
    {
        get => DisplayNameProperty.Value;
        set => DisplayNameProperty.Value = value;
    }

    public string ShortName
    {
        get => ShortNameProperty.Value;
        set => ShortNameProperty.Value = value;
    }

    public string ActionName
    {
        get => ActionNameProperty.Value;
        set => ActionNameProperty.Value = value;
    }

    public Type ValueType
    {
        get => ValueTypeProperty.Value;
        set => ValueTypeProperty.Value = value;
    }

    public uint Order
    {
        get => OrderProperty.Value;
        set => OrderProperty.Value = value;
    }

    /// <summary>
    /// Property&lt;T&gt;.IconSet checks an IconSetAttribute on the member first and uses this name
    /// only when no such attribute exists.
    /// </summary>
    public string IconSet
    {
        get => IconSetProperty.Value;
        set => IconSetProperty.Value = value;
    }

    public WidgetHint WidgetHint
    {
        get => WidgetHintProperty.Value;
        set => WidgetHintProperty.Value = value;
    }

    public bool IsReadOnly
    {
        get => IsReadOnlyProperty.Value;
        set => IsReadOnlyProperty.Value = value;
    }

    public bool IsSingleSelect
    {
        get => IsSingleSelectProperty.Value;
        set => IsSingleSelectProperty.Value = value;
    }

    public bool IsAggregate
    {
        get => IsAggregateProperty.Value;
        set => IsAggregateProperty.Value = value;
    }

    public bool IsInternal
    {
        get => IsInternalProperty.Value;
        set => IsInternalProperty.Value = value;
    }

    public bool IsVisible
    {
        get => IsVisibleProperty.Value;
        set => IsVisibleProperty.Value = value;
    }

    public string Description
    {
        get => DescriptionProperty.Value;
        set => DescriptionProperty.Value = value;
    }

    /// <summary>
    /// Null here is passed through as the group; Property&lt;T&gt; substitutes "Other Properties"
    /// only when no meta exists at all.
    /// </summary>
    public string Group
    {
        get => GroupProperty.Value;
        set => GroupProperty.Value = value;
    }

    public IEnumerable<string> Categories
    {
        get => CategoriesProperty.Value;
        set => CategoriesProperty.Value = value;
    }

    /// <summary>
    /// The string passed with each property matches the name of the wrapper that forwards to it.
    /// </summary>
    public PropertyMeta()
    {
        DisplayNameProperty = this.AddCompileTimeProperty<string>("DisplayName", null);
        ShortNameProperty = this.AddCompileTimeProperty<string>("ShortName", null);
        ActionNameProperty = this.AddCompileTimeProperty<string>("ActionName", null);
        ValueTypeProperty = this.AddCompileTimeProperty<Type>("ValueType", null);
        OrderProperty = this.AddCompileTimeProperty("Order", 0u);
        IconSetProperty = this.AddCompileTimeProperty<string>("IconSet", null);
        WidgetHintProperty = this.AddCompileTimeProperty("WidgetHint", WidgetHint.None);
        IsReadOnlyProperty = this.AddCompileTimeProperty("IsReadOnly", false);
        IsSingleSelectProperty = this.AddCompileTimeProperty("IsSingleSelect", false);
        IsAggregateProperty = this.AddCompileTimeProperty("IsAggregate", false);
        IsInternalProperty = this.AddCompileTimeProperty("IsInternal", false);
        IsVisibleProperty = this.AddCompileTimeProperty("IsVisible", true);
        DescriptionProperty = this.AddCompileTimeProperty<string>("Description", null);
        GroupProperty = this.AddCompileTimeProperty<string>("Group", null);
        // Starts as an empty sequence rather than null, so a meta overrides Categories attributes
        // even when it lists none.
        CategoriesProperty = this.AddCompileTimeProperty("Categories", Enumerable.Empty<string>());
    }
}
