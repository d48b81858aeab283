using Core;
using RDM.PID.PD;
using System;
using System.Linq;

namespace RDM.DeviceMapper;

public class GenericPropertyMapper : IPDMapper, IDescriptionMapper
{
    public bool AppliesTo(ParameterId pid)
    {
        // Applies to any PID whose definition is marked as a property, so specific mappers must be
        // chosen before this one.
        return PIDDefinition.Get( pid ).IsProperty;
    }
    /// <summary>
    /// The property is assumed to exist in the device's property bag.
    /// There is only one property per RDM PID and we can simply take its name from 
    /// the get response.
    /// We simply create a clone (copy) of the property to ensure
    /// that device properties are immutable.
    /// </summary>
    public void MapTo(IRDMDevice target, PDSection get_response, ChangedSource changedSource)
    {
        // Only the first property of the response is used; one property per PID is assumed.
        var p = get_response.GetProperty( 0 );
        var clone = IProperty.CreateFrom( p.ValueType, p.Name, p.Value );

        if (get_response.PIDDefinition.HasDescription)
        {
            // have the property request a description later.
            clone.Attributes.GetOrCreate<Semantic>();
        }

        target.SetOrAddProperty( clone,changedSource );
    }
    public void MapFrom( IRDMDevice source, PDSection set_request )
    {
        var p = set_request.GetProperty( 0 );
        p.Value = source[p.Name];
    }

    public void MapDescriptionTo(IRDMDevice target, PDSection description_get_response )
    {
        string base_property_name = description_get_response.PIDDefinition.DescribedPIDDefinition.Get( RDMCommandClass.GET_RESPONSE ).GetProperty( 0 ).Name;
        // The described value is converted to uint whatever its wire type, to key the semantic
        // entry.
        uint description_value = ( uint ) Convert.ChangeType( description_get_response.GetProperty( 0 ).Value,typeof( uint ) );
        var desc = description_get_response.GetDescription();
        // Throws if the device has no property of the base name yet, so the value's GET must be
        // mapped first.
        target.GetProperty( base_property_name ).Attributes.GetOrCreate<Semantic>().Entries.Add( description_value,desc);
    }
}
