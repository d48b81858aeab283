
/*
 * PropertyBag that records a value type and creates properties through IProperty.New, passing
 * itself as the first argument.
 */
namespace Core;

public class PropertyType(string name, Type valueType) : PropertyBag( null, null )
{
    public Type ValueType = valueType;

    public IProperty Create(string name)
    {
        return IProperty.New( this, name, null );
    }
}
