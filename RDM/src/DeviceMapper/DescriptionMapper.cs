/*
 * Handles GET responses for any parameter whose name contains DESCRIPTION. It passes each one to
 * the first registered description mapper that handles the parameter being described. Writing
 * descriptions back is not supported.
 */
using Core;
using RDM.PID.PD;
using System;
using System.Linq;

namespace RDM.DeviceMapper;

public class DescriptionMapper : IPDMapper
{
    public bool AppliesTo( ParameterId pid )
    {
        return pid.ToString().Contains( "DESCRIPTION" );
    }

    public void MapFrom( IRDMDevice source, PDSection set_request )
    {
        throw new NotSupportedException();
    }

    public void MapTo( IRDMDevice target, PDSection get_response, ChangedSource changedSource )
    {
        // The lookup uses the described parameter's id, not the id of the description parameter
        // itself.
        PDMapper.DescriptionMapper.Where( h => h.AppliesTo( get_response.PIDDefinition.DescribedPIDDefinition.Pid ) ).FirstOrDefault().MapDescriptionTo( target, get_response );
    }
}
