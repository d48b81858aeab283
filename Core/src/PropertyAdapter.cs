/*
 * Wraps an IProperty so that it can be shown under a different value type. Subclasses supply Get,
 * Set, TargetType and an AppliesTo predicate, and almost every other member forwards to
 * SourceProperty. The first time the type is used, the static constructor builds one throwaway
 * instance of each subtype that Subtypes() yields and records its predicate and types in a shared
 * registry. ApplyAdapter checks each incoming property against that registry and returns the first
 * adapter built for a matching entry, or the property itself. Subclasses call NotifyChanging and
 * NotifyChanged around value changes so that bindings and Changed subscribers hear about them.
 */
using System.Reactive.Subjects;
using Core.Ext;
using Core.Misc;

namespace Core;

public abstract class PropertyAdapter : CReactiveObject, IProperty
{
    /// <summary>
    /// Shared by every adapter type and filled once by the static constructor; entries keep the
    /// order of discovery, so when several predicates match, the earliest one wins in ApplyAdapter.
    /// </summary>
    protected static List<Entry> Adapters = new();

    static PropertyAdapter ()
    {
        // Each subtype is built with no arguments just to read AppliesTo and TargetType, so every
        // adapter subtype needs a usable parameterless constructor.
        typeof(PropertyAdapter).Subtypes().Distinct().Instantiate<PropertyAdapter>().ForEach( adapter =>
        {
            Adapters.Add( new Entry( adapter.AppliesTo, adapter.TargetType, adapter.GetType() ) );
        } );
    }

    /// <summary>
    /// Used by the static registry scan; instances made here have no SourceProperty, so any
    /// forwarding member read on them would dereference null.
    /// </summary>
    public PropertyAdapter()
    {
        
    }

    public PropertyAdapter(IProperty sourceProperty)
    {
        SourceProperty = sourceProperty;
    }

    public IProperty SourceProperty;

    public static IProperty ApplyAdapter( IProperty property )
    {
        // Filters entries by predicate, then builds adapter instances with the property as
        // constructor argument and takes the first; with no match, FirstOrDefault yields null and
        // the original property is returned unchanged.
        var adapter = Adapters.Where(a => a.AppliesTo(property)).Select(a => a.AdapterType).Instantiate<PropertyAdapter>( property ).FirstOrDefault();
        if ( adapter != null )
        {
            return adapter;
        }
        return property;
    }

    public abstract Predicate<IProperty> AppliesTo { get; }
    public abstract Type TargetType { get; }
    /// <summary>
    /// Assigning Value calls Set with ChangedSource.UNSPECIFIED and silent false; call Set directly
    /// to pass a source or suppress notifications.
    /// </summary>
    public object Value { get => Get(); set=>Set( value ); }
    public abstract object Get();
    public abstract void Set(object value, ChangedSource changeSource = ChangedSource.UNSPECIFIED, bool silent = false);
    IObservable<IProperty> IProperty.Changed => Changed;
    public Subject<IProperty> Changed { get; } = new();
    /// <summary>
    /// Forwarded both ways, so reading or writing it on the adapter changes the wrapped property.
    /// </summary>
    public ChangedSource ChangedSource 
    { 
        get => SourceProperty.ChangedSource; 
        set => SourceProperty.ChangedSource = value; 
    }
    public string Name { get => SourceProperty.Name; set => SourceProperty.Name = value; }
    public string DisplayName => SourceProperty.DisplayName;
    public string ActionName => SourceProperty.ActionName;
    public string Description =>SourceProperty.Description;
    public object BaseObject { get => SourceProperty.BaseObject; set => SourceProperty.BaseObject = value; }
    public PropertyMeta Meta { get => SourceProperty.Meta; set => SourceProperty.Meta = value; }
    public bool IsVarious { get => SourceProperty.IsVarious; set => SourceProperty.IsVarious = value; }
    public bool MarkedForSync { get => SourceProperty.MarkedForSync; set => SourceProperty.MarkedForSync = value; }
    public bool IsUndefined { get => SourceProperty.IsUndefined; set => SourceProperty.IsUndefined = value; }
    public bool IsDynamic { get => SourceProperty.IsDynamic; set => SourceProperty.IsDynamic = value; }
    public bool IsReadOnly => SourceProperty.IsReadOnly;
    public bool IsSingleSelect => SourceProperty.IsSingleSelect;
    public Attributes.AttributeCache Attributes { get => SourceProperty.Attributes; set => SourceProperty.Attributes = value; }
    public bool IsAggregate => SourceProperty.IsAggregate;
    public bool IsInternal => SourceProperty.IsInternal;
    public string Group => SourceProperty.Group;
    public IEnumerable<string> Categories => SourceProperty.Categories;
    public Avalonia.IconSet IconSet => SourceProperty.IconSet;
    public Avalonia.WidgetHint WidgetHint => SourceProperty.WidgetHint;
    /// <summary>
    /// Reports the adapter's TargetType rather than the source's value type, which is what makes
    /// the adapter present the property as another type.
    /// </summary>
    public Type ValueType => TargetType;

    public string ValueString => SourceProperty.ValueString;
    public bool IsNull => SourceProperty.IsNull;
    public bool IsNullOrDefault => SourceProperty.IsNullOrDefault;
    public bool IsVisible { get => SourceProperty.IsVisible; set => SourceProperty.IsVisible = value; }
    public IObservable<bool> IsVisibleChanged => SourceProperty.IsVisibleChanged;

    /// <summary>
    /// Raises changing events for both Value and ValueString, since the string form is derived from
    /// the value.
    /// </summary>
    public void NotifyChanging()
    {
        RaisePropertyChanging(nameof(Value));
        RaisePropertyChanging(nameof(ValueString));
    }

    public void NotifyChanged()
    {
        RaisePropertyChanged(nameof(Value));
        RaisePropertyChanged(nameof(ValueString));
        // Changed is pushed after the property-changed events, so IObservable subscribers run
        // after INotifyPropertyChanged listeners.
        Changed.OnNext( this );
    }

    public void AddAttribute(Attribute a)
    {
        SourceProperty.AddAttribute( a );
    }

    public IProperty Instantiate()
    {
        return SourceProperty.Instantiate();
    }

    /// <summary>
    /// Uses the inherited Equals on the adapter itself and does not forward to SourceProperty, so
    /// an adapter and its source are compared as separate objects.
    /// </summary>
    public bool Equals(IProperty other)
    {
        return base.Equals( other );
    }

    public T As<T>()
    {
        return SourceProperty.As<T>();
    }

    /// <summary>
    /// One registry record per adapter subtype; ApplyAdapter reads only AppliesTo and AdapterType.
    /// </summary>
    protected class Entry
    {
        public Entry(Predicate<IProperty> appliesTo, Type targetType, Type adapterType)
        {
            AppliesTo = appliesTo;
            TargetType = targetType;
            AdapterType = adapterType;
        }

        public Predicate<IProperty> AppliesTo;
        public Type TargetType;
        public Type AdapterType;
    }
}
