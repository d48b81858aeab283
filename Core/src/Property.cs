namespace Core;

using Misc;
using Ext;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel
    ;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using Avalonia;
using Reflection;
using Serializer;
using Attributes;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using Metalama.Patterns.Memoization;

/// A basic member of a PropertyBag.
///
/// Optionally this can have a value as well represented by the type parameter.
/// If the value is a PropertyBag, then the item is considered an
/// Aggregate item of the PropertyBag that it is assigned to.
///
/// If any of the properties of this will be changed, it will raise the PropertyChanged
/// notification of the parent (this) PropertyBag that this item is contained in.
/// If the parent PropertyBag is again contained in another parent PropertyBag, the
/// notification will propagate upwards.
/// For this bubbling to work, this item has to contain a reference to the parent container - this.
///
/// To get and to set the value of the property, use the basic .Value property.
///
/// In addition to the value, the Property member also has various internal properties for
/// meta-information about this property.
public class Property<T> : CReactiveObject, IProperty<T>, ICustomCloneable
{
    public String Name { get; set => RaiseAndSetIfChanged(ref field, value); } // The id of this property instance, set by the PropertyBags ctor.

    // The pretty name (displayname) of the property.
    public string DisplayName =>
        Meta?.DisplayName ??
        Attributes.Get<DisplayName>()?.Value ??
        Name.CamelToPretty();

    // Name that can be used for buttons
    public string ActionName =>
        Meta?.ActionName ??
        Attributes.Get<ActionName>()?.Name ??
        DisplayName;

    // Documentation about this property
    public string Description =>
        Meta?.Description ??
        Attributes.Get<Description>()?.Value;

    protected object _BaseObject; // The parent bag this property is contained in. (usually the PropertyBag itself).

    /// <summary>
    /// Setting the parent also re-parents an aggregate value. For that reason, Clone assigns this
    /// last.
    /// </summary>
    [Internal]
    public object BaseObject
    {
        get => _BaseObject;
        set
        {
            _BaseObject = value;
            AutoParent();
        }
    }

    protected AttributeCache _Attributes;

    // System attributes given to this program by this pragma.
    [Internal]
    public AttributeCache Attributes
    {
        // Built lazily from the member found by Name. If read before BaseObject is set, the cache
        // is built with no member and kept.
        get => _Attributes ??= new AttributeCache(Member);
        set => _Attributes = value;
    }

    [Internal] public System.Reactive.Subjects.BehaviorSubject<IProperty<T>> Changed; // will broadcast back this instance

    protected PropertyMeta _Meta;

    protected ValueContainer<T> _ValueContainer;


    object IProperty.Value
    {
        get => Get();
        set => ((IProperty)this).Set(value);
    }

    public T Value
    {
        get => Get();
        set => Set(value);
    }

    private IMember _Member;

    /// <summary>
    /// Looked up by Name in the parent type's member table. It stays null while there is no parent
    /// and is retried on later reads.
    /// </summary>
    private IMember Member
    {
        get
        {
            if (BaseObject != null && _Member == null)
            {
                BaseObject.GetType().GetMemberTable().TryGetValue(Name, out _Member);
            }

            return _Member;
        }
    }

    public ChangedSource ChangedSource { get; set; }

    public string ValueString => Value?.ToString() ?? string.Empty;

    IObservable<IProperty> IProperty.Changed => Changed.Select(x => x as IProperty);

    // Notifies if the value of this property gets changed.
    IObservable<IProperty<T>> IProperty<T>.Changed => Changed;

    protected bool _IsReadOnly;

    /// <summary>
    /// Resolved lazily through the parent type's hierarchy and then cached. BaseObject must be set
    /// before the first read. A null result is not cached, so the lookup repeats on every read.
    /// </summary>
    [Internal]
    public PropertyMeta Meta
    {
        get
        {
            if (_Meta == null)
            {
                _Meta = MetaTable.Get(BaseObject.GetType(), Name);
            }

            return _Meta;
        }
        set => _Meta = value;
    }

    [Internal] public bool IsDynamic { get; set; }

    // Is this property handled as readonly by all interfaces.
    [Internal]
    public bool IsReadOnly
    {
        // Metadata wins whenever an entry exists, even if its flag is false. The setter only has
        // an effect when there is neither metadata nor a ReadOnly attribute.
        get
        {
            if (Meta != null)
            {
                return Meta.IsReadOnly;
            }
            else if (Attributes.Get<ReadOnly>() != null)
            {
                return true;
            }
            else
            {
                return _IsReadOnly;
            }
        }
        set => _IsReadOnly = value;
    }

    /// <summary>
    /// Memoized, so the first result is kept even if metadata is registered later.
    /// </summary>
    [Internal]
    [Memoize]
    public bool IsSingleSelect
    {
        get
        {
            if (Meta != null)
            {
                return Meta.IsSingleSelect;
            }

            var attr = Attributes.Get<SingleSelect>();
            return attr != null;
        }
    }

    protected bool _IsVarious;

    [Internal]
    public bool IsVarious
    {
        get => _IsVarious;
        set
        {
            _IsVarious = value;
            RaisePropertyChanged(nameof(IsVarious));
            RaisePropertyChanged(nameof(Value));
            RaisePropertyChanged(nameof(ValueString));
        }
    }

    protected bool? _IsVisible;

    [Internal]
    [SerializerIgnore]
    public bool IsVisible
    {
        // Precedence: a value set on this instance, then the UIHide attribute, then metadata, then
        // visible.
        get
        {
            if (_IsVisible != null)
            {
                return _IsVisible.Value;
            }

            if (Attributes.HasAttribute<UIHide>())
            {
                return false;
            }

            if (Meta != null)
            {
                return Meta.IsVisible;
            }
             
            return _IsVisible == null;
        }
        // Emits on IsVisibleChanged on every set, even when the value is unchanged.
        set
        {
            _IsVisible = value;
            RaisePropertyChanged(nameof(IsVisible));
            IsVisibleChanged.OnNext(value);
        }
    }

    IObservable<bool> IProperty.IsVisibleChanged => IsVisibleChanged;

    private bool _MarkedForSync;

    [Internal]
    [SerializerIgnore]
    public bool MarkedForSync
    {
        get => _MarkedForSync;
        set => this.RaiseAndSetIfChanged(ref _MarkedForSync, value);
    }

    [Internal]
    [SerializerIgnore]
    public bool IsAggregate => Meta?.IsAggregate ?? Attributes.HasAttribute<Aggregate>();

    [Internal]
    [SerializerIgnore]
    public bool IsInternal => Meta?.IsInternal ?? Attributes.HasAttribute<Internal>();

    /// <summary>
    /// Properties without metadata land in the "Other Properties" group.
    /// </summary>
    [Internal] public string Group => Meta?.Group ?? "Other Properties";
    [Internal] public bool IsUndefined { get; set; } = true;

    [Internal]
    public IEnumerable<string> Categories
    {
        get => Meta?.Categories ?? Attributes.Get<Categories>()?.Entries ?? Enumerable.Empty<string>();
    }

    public IconSet IconSet
    {
        get
        {
            // Here the attribute takes priority over metadata, which is the reverse of the other
            // fallbacks.
            var setName = Attributes.GetFirstOrDefault<IconSetAttribute>()?.SetName ??
                          Meta?.IconSet;
            return AvaloniaResources.Get<IconSet>(setName);
        }
    }

    public WidgetHint WidgetHint => Meta?.WidgetHint ??
                                    Attributes.GetFirstOrDefault<WidgetHintAttribute>()?.Hint ??
                                    Core.Avalonia.WidgetHint.None;

    /// <summary>
    /// Reports the runtime type of the current value, which can be a subtype of T. Falls back to T
    /// when the value is null.
    /// </summary>
    [Internal] public Type ValueType => Value?.GetType() ?? typeof(T);

    [Internal] bool IProperty.IsNull => Value == null;
    [Internal] public bool IsNullOrDefault => Value.IsNullOrDefault();

    /// <summary>
    /// Initialize as property with no default value.
    /// </summary>
    public Property()
        : this(null, "", null)
    {
    }

    /// <summary>
    /// Initialize as a property with no default value.
    /// </summary>
    /// <param name="baseObject">The parent bag this property is contained in.</param>
    /// <param name="name">The id of this property.</param>
    public Property(object baseObject, string name)
        : this(baseObject, name, null)
    {
    }



    public Subject<bool> IsVisibleChanged = new();

    /// <summary>
    /// A missing container is replaced by one holding default(T). Changed is a BehaviorSubject, so
    /// a new subscriber receives this instance at once.
    /// </summary>
    public Property(object baseObject, string name, ValueContainer<T> v = null)
    {
        Name = name;
        BaseObject = baseObject;

        if (v == null)
        {
            _ValueContainer = new DefaultContainer<T>(default);
        }
        else
        {
            _ValueContainer = v;
        }

        Changed = new BehaviorSubject<IProperty<T>>(this);
    }

    public void AddAttribute(Attribute a)
    {
        this.Attributes.Add(a);
    }

    /// <summary>
    /// An enum is converted from its underlying numeric value, and null becomes the enum default.
    /// Other types go through Convert.ChangeType. Failures are logged and swallowed, so a bad value
    /// leaves the old value in place.
    /// </summary>
    void IProperty.Set(object value, ChangedSource changeSource = ChangedSource.UNSPECIFIED, bool silent = false)
    {
        try
        {
            T v;
            if (typeof(T).IsEnum)
            {
                if (value == null)
                {
                    v = default;
                }
                else
                {
                    v = (T)Enum.ToObject(typeof(T), value);
                }
            }
            else if (value is T)
            {
                v = (T)value;
            }
            else
            {
                v = (T)System.Convert.ChangeType(value, typeof(T));
            }

            Set(v, changeSource, silent);
        }
        catch (System.Exception e)
        {
            Log.Exception(new System.Exception(
                $"Failed to set property '{Name}' of type '{typeof(T)}' to value {value}.", e));
        }
    }

    /// <summary>
    /// Calls made re-entrantly from change handlers during a set are ignored. The property is
    /// marked defined even when the value is equal, but an equal value raises no notifications.
    /// With silent, both notifications are skipped, yet the value is still stored and re-parented.
    /// </summary>
    public void Set(T value, ChangedSource changedSource = ChangedSource.UNSPECIFIED, bool silent = false)
    {
        if (_IsLocked) return;
        try
        {
            _IsLocked = true;

            IsUndefined = false;
            if (EqualityComparer<T>.Default.Equals(_ValueContainer.Value, value))
                return;

            if (!silent)
            {
                NotifyChanging();
            }

            _ValueContainer.Value = value;

            ChangedSource = changedSource;

            AutoParent();

            if (!silent)
            {
                NotifyChanged();
            }
        }
        finally
        {
            _IsLocked = false;
        }
    }

    bool _IsLocked = false;

    /// <summary>
    /// A value gets the containing bag as its parent only when it is IParentable, the property is
    /// aggregate, and the base object is itself IParentable.
    /// </summary>
    protected void AutoParent()
    {
        if (BaseObject is IParentable parent)
        {
            if (_ValueContainer == null)
                return;

            if (_ValueContainer.Value is IParentable value)
            {
                if (IsAggregate)
                {
                    value.Parent = parent;
                }
            }
        }
    }

    public void NotifyChanging()
    {
        RaisePropertyChanging("Value");
        RaisePropertyChanging("ValueString");
        if (BaseObject is IPropertyBag)
        {
            ((IPropertyBag)BaseObject).RaisePropertyChanging(this);
        }
    }

    /// <summary>
    /// Bubbles the change to the containing bag so it propagates upward, then emits on Changed.
    /// </summary>
    public void NotifyChanged()
    {
        RaisePropertyChanged("Value");
        RaisePropertyChanged("ValueString");
        if (BaseObject is IPropertyBag)
        {
            ((IPropertyBag)BaseObject).RaisePropertyChanged(this);
        }

        // The change event is also raised at the end of setting this property.
        this.Changed.OnNext(this);
    }

    /// <summary>
    /// Cast the parent container to type T0.
    /// </summary>
    /// <typeparam name="T0">The type of the parent container to cast to.</typeparam>
    /// <returns>The parent container of this item cast to T0.</returns>
    public T0 Base<T0>() where T0 : class
    {
        return (T0)BaseObject;
    }

    //  An optimized version of the base getter that is direclty typed (generic).
    public T Get()
    {
        return _ValueContainer.Value;
    }

    object IProperty.Get()
    {
        return Get();
    }

    public bool Equals(Property<T> other)
    {
        return (EqualityComparer<T>.Default.Equals(_ValueContainer.Value, other.Value));
    }

    bool IProperty.Equals(IProperty other)
    {
        if (other is Property<T> o)
            return Equals(o);
        return false;
    }

    public override string ToString()
    {
        if (IsUndefined)
        {
            return "-";
        }

        if (IsVarious)
        {
            return "<various>";
        }

        if (_ValueContainer == null)
            return "null";

        // A Semantic attribute maps the numeric value to a name, so the value must be convertible
        // to uint.
        var sem = this.Attributes.Get<Semantic>();
        if (sem != null &&
            sem.TryGetValue((uint)Convert.ChangeType(Value, typeof(uint)),
                out var description))
        {
            return description.Name;
        }

        return _ValueContainer.ToString();
    }

    public IProperty Instantiate()
    {
        return IProperty.CreateFrom(null, ValueType, Name, Value);
    }

    /// <summary>
    /// An action gets a fresh CAction rather than a copy. Only aggregate values are deep-cloned;
    /// other values are assigned as they are.
    /// </summary>
    public virtual Object Clone(Func<object, object, bool, object> cloner, object target, bool deepClone)
    {
        var clone = new Property<T>();
        clone.Name = this.Name;
        clone._IsVisible = this._IsVisible;
        clone.IsDynamic = this.IsDynamic;
        clone.Attributes = (AttributeCache)cloner.Invoke(this.Attributes, null, true);

        if (typeof(CAction).IsAssignableFrom(typeof(T)))
        {
            ((IProperty)clone).Value = new CAction();
            clone.IsUndefined = this.IsUndefined;
            clone.BaseObject = BaseObject;

            return clone;
        }

        if (deepClone && this.IsAggregate)
        {
            clone.Value = (T)cloner.Invoke(Value, clone.Value, true);
        }
        else
        {
            clone.Value = this.Value;
        }

        // Set after Value, because setting Value marks the clone as defined.
        clone.IsUndefined = this.IsUndefined;

        // Assign to container after cloning to get correct parent objects
        // otherwise the cloned device would pass on the source device as parent.
        clone.BaseObject = BaseObject;

        return clone;
    }

    /// <summary>
    /// Also disposes the current value if it is disposable.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        if (Value is IDisposable disposable)
            disposable.Dispose();
    }

    public T0 As<T0>()
    {
        return ((T0)Convert.ChangeType(Value, typeof(T0)));
    }
}
