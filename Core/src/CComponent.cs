/*
 * Components are property bags attached to a base object; their Name and all component queries are
 * forwarded to that object. BaseObject starts as null, so it must be assigned before Name or any
 * forwarding member is used. InitializeComponent runs Initialize once. ViewModel's Initialize
 * exposes the change stream of its base object's properties.
 */
using Core.Generator;
using DynamicData;

namespace Core;



public abstract class CComponent : PropertyBag, ICComponent
{
    protected bool IsInitialized = false;

    [Internal]
    public IProperty<ICObject> BaseObjectProperty;

    public override string Name
    {
        get => BaseObject.Name;
        set => BaseObject.Name = value;
    }

    /// <summary>
    /// A T that the base object is not makes the cast throw InvalidCastException; the forwarding
    /// members below all need the base to be a CObject.
    /// </summary>
    public T Base<T>() where T : ICObject
        => (T)BaseObject;

    public ICObject BaseObject
    {
        get => BaseObjectProperty.Value;
        set => BaseObjectProperty.Value = value;
    }
    

    #region COBJECT

    public IEnumerable<T> GetComponents<T>() where T : ICComponent
        => Base<CObject>().GetComponents<T>();
    public T? GetComponent<T>() where T : ICComponent
        => Base<CObject>().GetComponent<T>();
    public T AddComponent<T>() where T : class, ICComponent
        => Base<CObject>().AddComponent<T>();
    public void AddComponents(IEnumerable<ICComponent> cs)
        => Base<CObject>().AddComponents(cs);
    public void AddComponent(ICComponent c)
        => Base<CObject>().AddComponent(c);
    public void RemoveComponent<T>() where T : ICComponent
        => Base<CObject>().RemoveComponent<T>();
    public void RemoveComponents(IEnumerable<ICComponent> cs)
        => Base<CObject>().RemoveComponents(cs);
    public void RemoveComponent(ICComponent c)
        => Base<CObject>().Remove(c);
    #endregion

    protected CComponent()
    {
        BaseObjectProperty = this.AddCompileTimeProperty<ICObject>("BaseObject", null);
    }

    /// <summary>
    /// IsInitialized is set only after Initialize returns, so if Initialize throws, the next call
    /// runs it again.
    /// </summary>
    public void InitializeComponent()
    {
        if (IsInitialized)
        {
            return;
        }
        Initialize();
        IsInitialized = true;
    }

    public virtual void Initialize()
    {

    }

    public override void Dispose()
    {
        base.Dispose();
    }
}

public class ViewModel : CComponent
{
    #region Init

    [Internal]
    public IProperty<IObservable<IChangeSet<IProperty, string>>?> PropertiesProperty;

    public IObservable<IChangeSet<IProperty, string>>? Properties
    {
        get => PropertiesProperty.Value;
        set => PropertiesProperty.Value = value;
    }

    public ViewModel()
    {
       PropertiesProperty = AddCompileTimeProperty<IObservable<IChangeSet<IProperty, string>>?>("Properties", null);
    }

    public override void Initialize()
    {
        // Connect gives a DynamicData change stream of the base object's property cache, keyed by
        // string; BaseObject must already be set.
        Properties = Base<CObject>().Properties.Connect();
    }
    #endregion

}
