/*
 * Keeps named IProperty objects in two caches keyed by name. Compile-time properties are added by
 * constructors, and dynamic ones are added at runtime. Live views are built on top of them:
 * AllProperties merges both caches, and Properties drops those carrying the Internal attribute.
 * GroupedProperties, Commands and the collection-change forwarder all derive from Properties.
 * Lookups by name search AllProperties, while index, count and enumeration use Properties, so
 * internal entries such as Name can be found by name but are never listed. Mutation goes through
 * AddProperty and SetProperty, and the list-style insert and remove members throw
 * NotSupportedException. Dynamic member access on the bag is routed through GetPropertyValue and
 * SetProperty by the nested meta object.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text;
using System.Windows.Input;
using Core.Ext;
using Core.Generator;
using Core.Misc;
using Core.Misc.DynamicData;
using Core.Serializer;
using DynamicData;
using DynamicData.Binding;
using Metalama.Framework.Aspects;
using Metalama.Patterns.Memoization;

namespace Core;

[PropertyBag]
[Inheritable]
public class PropertyBag : CReactiveObject, IPropertyBag, ICustomCloneable
{
    private ReadOnlyObservableCollection<IProperty>? CommandsCollection;

    [Internal]
    public IProperty<string> NameProperty;

    [Internal]
    public virtual string Name
    {
        get => NameProperty.Value;
        set => NameProperty.Value = value;
    }

    [Internal]
    [PropertyIgnore]
    public IPropertyBag? Prototype { get; set; }

    public PropertyBag()
    {
        // Name is a compile-time property tagged Internal, so it is hidden from Properties,
        // enumeration and Count but still reachable through GetProperty("Name").
        NameProperty = AddCompileTimeProperty<string>( "Name" );
        NameProperty.AddAttribute( new Internal() );
    }

    /// <summary>
    /// Chains to the parameterless constructor, which adds Name.
    /// </summary>
    public PropertyBag(IPropertyBag? prototype = null, string? name = null) : this()
    {
        Prototype = prototype;
        // A null name is stored as-is in NameProperty.Value.
        Name      = name!;
    }

    [Memoize]
    [Internal]
    public CSourceCache<IProperty, string> CompileTimeProperties => field ??= new CSourceCache<IProperty,string>(p=>p.Name);

    [Memoize]
    [Aggregate]
    public CSourceCache<IProperty, string> DynamicProperties => field ??= new CSourceCache<IProperty, string>( p => p.Name );

    [Memoize]
    [Internal]
    [SerializerIgnore]
    public IObservableCache<IProperty, string> AllProperties => field ??=
        CompileTimeProperties.Connect( null, true )
            .Or( DynamicProperties.Connect() )
            .AsObservableCache();

    [Memoize]
    [Internal]
    [SerializerIgnore]
    public IObservableCache<IProperty, string> Properties => field ??= 
        AllProperties.Connect()
            .Filter(p=>!p.Attributes.HasAttribute<Internal>() )
            .AsObservableCache();

    /// <summary>
    /// Not memoized: each read builds a new grouping pipeline and list. Groups are sorted by the
    /// Order that PropertyGroup.Create assigns, so groups not registered in PropertyGroup.Groups
    /// sort last.
    /// </summary>
    [Internal]
    public IObservableList<PropertyGroup> GroupedProperties =>
    Properties.Connect()
        .RemoveKey()
        .GroupOn( p => p.Group)
        .Transform( g => PropertyGroup.Create(g) )
        .Sort( SortExpressionComparer<PropertyGroup>.Ascending(g=>g.Order) )
        .AsObservableList();

    private NotifyCollectionChangedEventHandler? _CollectionChanged;

    /// <summary>
    /// The first subscriber creates the adapter collection that forwards the changes.
    /// </summary>
    public event NotifyCollectionChangedEventHandler? CollectionChanged
    {
        // Reading NotifyAdapterCollection forces the bound collection to be created on the first
        // subscription; removing handlers later leaves that collection and its subscription in
        // place.
        add { _ = NotifyAdapterCollection; _CollectionChanged += value; }
        remove => _CollectionChanged -= value;
    }

    IObservable<IProperty> IPropertyBag.Changed => Changed;
    public Subject<IProperty> Changed = new();

    [Internal]
    public ReadOnlyObservableCollection<IProperty> Commands
    {
        // Built lazily on first read; assigning replaces the lazily built collection.
        get => CommandsCollection ?? (CommandsCollection = CreateCommandObservable());
        set => CommandsCollection = value;
    }

    [Memoize]
    [Internal]
    private ReadOnlyObservableCollection<IProperty> NotifyAdapterCollection => field ??= CreateNotifyAdapterCollection();

    private ReadOnlyObservableCollection<IProperty> CreateNotifyAdapterCollection()
    {
        // The subscription is never disposed, so the bound collection tracks Properties for the
        // lifetime of the bag and re-raises each change through _CollectionChanged.
        Properties.Connect().Bind( out var collection ).Subscribe();
        ((INotifyCollectionChanged)collection).CollectionChanged += ( x, y ) => { _CollectionChanged?.Invoke( x, y ); };

        return collection;
    }

    private ReadOnlyObservableCollection<IProperty> CreateCommandObservable()
    {
        Properties
            .Connect()
            .Filter( p => typeof( ICommand ).IsAssignableFrom(p.ValueType) )
            .Bind(out var collection)
            .Subscribe();
        return collection;
    }

    public virtual object? this[string name]
    {
        // Reading a missing name yields null; writing goes through SetProperty.
        get => GetPropertyValue( name );
        set => SetProperty( name, value );
    }
    
    public void RaisePropertyChanging( IProperty p)
    {
        RaisePropertyChanging( p.Name );
    }

    public void RaisePropertyChanged( IProperty p)
    {
        // Changed subscribers are notified before the named property-changed event is raised.
        Changed.OnNext( p );
        RaisePropertyChanged( p.Name );
    }
    
    public object? SetProperty(string name, object? value)
    {
        PropertyBagExt.SetOrCreateProperty( this, name, value, ChangedSource.UNSPECIFIED );
        return value;
    }

    public IProperty? GetProperty(int i)
    {
        // Indexes only the visible Properties view, unlike the name lookup below, which also finds
        // internal properties.
        return Properties.Items[i];
    }

    public IProperty? GetProperty( string name )
    {
        // Lookup yields an optional, and ItemOrDefault turns a miss into null, which HasProperty
        // relies on.
        return AllProperties.Lookup( name ).ItemOrDefault();
    }

    public bool HasProperty(string name) => GetProperty( name ) != null;

    public object? GetPropertyValue( string name )
    {
        var p = GetProperty( name );
        return p?.Value;
    }

    public IProperty AddProperty(string name, object? value)
    {
        var property = IProperty.New(name, value);
        AddProperty( property );
        return property;
    }

    public IProperty<T> AddProperty<T>( string name, T? value = default )
    {
        var property = IProperty.CreateFrom<T>( this, name, value );
        AddProperty( property );
        return property;
    }

    protected IProperty<T> AddCompileTimeProperty<T>( string name, T? defaultValue = default)
    {
        var property = IProperty.CreateFrom<T>( this, name, defaultValue );
        // Marked non-dynamic and put in the compile-time cache, so RemoveProperty,
        // RemovePropertyByName and Clear never touch it.
        property.IsDynamic = false;
        CompileTimeProperties.Add(property);
        // Aggregate properties are registered in Disposables alongside the bag's other
        // disposables.
        if ( property.IsAggregate )
            Disposables.Add( property );
        return property;
    }

    public void Add( IProperty p )
    {
        AddProperty( p );
    }

    public void RemovePropertyByName(string name)
    {
        // Searches only dynamic properties; a compile-time name such as Name is silently ignored.
        var p = DynamicProperties.Items.Where(p=>p.Name == name).FirstOrDefault();
        if( p != null )
        {
            DynamicProperties.Remove( p );
        }
    }

    public void RemoveProperty(IProperty p)
    {
        DynamicProperties.Remove( p );
    }

    public void AddProperty( IProperty p )
    {
        AddProperty( p, false );
    }

    public void AddProperty(IProperty p, bool keepParent)
    {
        // Every property added here becomes dynamic, even one that was compile-time elsewhere.
        p.IsDynamic = true;
        // keepParent true leaves BaseObject pointing at the property's current owner; otherwise
        // this bag takes ownership.
        if (!keepParent)
        {
            p.BaseObject = this;
        }

        if (p.IsAggregate)
        {
            Disposables.Add( p );
        }

        // AddOrUpdate replaces an existing dynamic property with the same name: adding "Color"
        // twice leaves only the second property.
        DynamicProperties.AddOrUpdate(p);
    }

    /// <summary>
    /// Overridable hooks; the base versions set BaseObject to this bag or clear it.
    /// </summary>
    protected virtual void OnPropertyAdded(IProperty p)
    {
        p.BaseObject = this;
    }

    protected virtual void OnPropertyRemoved(IProperty p)
    {
        p.BaseObject = null;
    }

    protected static string Intendation(int count)
    {
        return new string(' ', count);
    }

    internal void BuildString(StringBuilder strBuf, int intendation)
    {
        // Only the header line is indented by the given count; property lines use a fixed
        // two-space prefix and list visible properties only.
        strBuf.AppendLine($"{Intendation(intendation)}CObject: {Name} ({GetType().Name})");

        foreach (var p in Properties.Items)
        {
            strBuf.AppendLine($"  * {p.Name}: {p.Value}");
        }
    }

    public override string? ToString()
    {
        var strBuf = new StringBuilder();
        strBuf.AppendLine($"{GetType().Name}: {Name}");
        BuildString(strBuf, 0);
        strBuf.AppendLine( $"End {GetType().Name}: {Name}");
        return strBuf.ToString();
    }

    public virtual void Clear()
    {
        // Removes dynamic properties only; compile-time ones, including Name, stay.
        DynamicProperties.Clear();
    }

    public virtual object? Clone(Func<object?, object?, bool, object?> cloner, object? target, bool deepClone)
    {
        // With no target, a fresh instance of the same runtime type is made, through
        // CObject.Create for CObject subtypes and CreateInstance otherwise.
        var propertyBag = target as IPropertyBag;
        if (target == null)
        {
            if ( typeof(CObject).IsAssignableFrom( GetType() ) )
            {
                propertyBag = CObject.Create( GetType() );
            }
            else
            {
                propertyBag = GetType().CreateInstance<PropertyBag>();
            }
        }

        // Name is an Internal property, so the loop below skips it, and it is copied here
        // explicitly along with Prototype.
        propertyBag!.Prototype = Prototype;
        propertyBag.Name      = Name;

        // Each non-internal compile-time property must already exist by name on the target, as it
        // does when both bags have the same type; the cloner gets the source value, the target's
        // current value and the property's IsAggregate flag.
        foreach (var p in CompileTimeProperties.Items.Where(p => !p.IsInternal))
        {
            var x = propertyBag.GetProperty( p.Name )!;
            x.Value = cloner( p.Value, x.Value, p.IsAggregate );
        }

        foreach (var p in DynamicProperties.Items)
        {
            // Dynamic properties are cloned whole with no target and re-added, which sets their
            // BaseObject to the new bag.
            propertyBag.AddProperty( (IProperty)cloner( p, null, p.IsAggregate )! );
        }

        return propertyBag;
    }

    public DynamicMetaObject GetMetaObject( Expression parameter )
    {
        return new PropertyTableMetaObject(parameter, this);
    }

    internal class PropertyTableMetaObject : DynamicMetaObject
    {
        private readonly PropertyBag _instance;

        public PropertyTableMetaObject(Expression expression, PropertyBag value)
            : base(expression, BindingRestrictions.Empty, value)
        {
            _instance = value;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            // Only dynamic properties are reported as dynamic member names; compile-time ones are
            // reachable only through normal members.
            return _instance.DynamicProperties.Items.Select( p => p.Name );
        }

        public override DynamicMetaObject BindGetMember(GetMemberBinder binder)
        {
            // For an expression such as bag.Color, this binds a call to GetPropertyValue("Color")
            // on the receiver converted to its runtime type. The binding is restricted to that
            // type, so a receiver of another type causes a rebind.
            var methodInfo = typeof(CObject).GetMethod( "GetPropertyValue" )!;
            var self       = Expression.Convert( Expression, LimitType );
            var name       = Expression.Constant( binder.Name );
            return new DynamicMetaObject( Expression.Call( self, methodInfo, name ), BindingRestrictions.GetTypeRestriction( Expression, LimitType ) );
        }

        public override DynamicMetaObject BindSetMember( SetMemberBinder binder, DynamicMetaObject value )
        {
            var methodInfo = typeof(CObject).GetMethod("SetProperty")!;
            var self       = Expression.Convert(Expression, LimitType);
            var name       = Expression.Constant(binder.Name);
            // Boxes the assigned value to object so that it matches SetProperty's parameter type.
            var val        = Expression.Convert(value.Expression, typeof(object));
            return new DynamicMetaObject(Expression.Call(self, methodInfo, name, val), BindingRestrictions.GetTypeRestriction(Expression, LimitType));
        }
    }

    public object this[int index]
    {
        // Returns visible properties by position; assigning through this indexer always throws.
        get => Properties.Items[index];
        set => throw new NotSupportedException();
    }

    IProperty IReadOnlyList<IProperty>.this[int index]
    {
        get => Properties.Items[index];
    }

    public bool IsFixedSize => false;
    /// <summary>
    /// Reported read-only because the IList mutators below all throw; use AddProperty and
    /// RemoveProperty instead.
    /// </summary>
    public bool IsReadOnly => true;

    public int Count => Properties.Items.Count;

    public bool IsSynchronized => false;
    public object SyncRoot => this;

    public int Add(object? value) => throw new NotSupportedException();

    /// <summary>
    /// Membership is checked against visible properties only, so internal ones such as Name are not
    /// contained.
    /// </summary>
    public bool Contains(object? value) => Properties.Items.Contains(value);

    public void CopyTo(Array array, int index) => throw new NotSupportedException();
    IEnumerator IEnumerable.GetEnumerator()
    {
        return Properties.Items.GetEnumerator();
    }

    public IEnumerator<IProperty> GetEnumerator()
    {
        return Properties.Items.GetEnumerator();
    }

    public int IndexOf(object? value)
    {
        var index = 0;
        foreach (var o in Properties.Items)
        {
            // Casting to object makes == a reference comparison: the third visible property
            // returns 2, while an equal but distinct instance returns -1.
            if ((Object?)o == value) return index;
            index++;
        }

        return -1;
    }

    public void Insert(int index, object? value) => throw new NotSupportedException();

    public void Remove(object? value) => throw new NotSupportedException();

    public void RemoveAt(int index) => throw new NotSupportedException();
}
