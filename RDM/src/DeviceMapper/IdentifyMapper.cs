/*
 * Copies the Identify flag between the device property and IDENTIFY_DEVICE set requests or GET
 * responses.
 */
using Core;
using RDM.PID.PD;
using System;

namespace RDM.DeviceMapper;

public class IdentifyMapper : IPDMapper
{
    public bool AppliesTo(ParameterId pid)
    {
        return pid == ParameterId.IDENTIFY_DEVICE;
    }

    public void MapFrom(IRDMDevice source, PDSection set_request)
    {
        set_request[ "Identify" ] = source[ "Identify" ];
    }

    public void MapTo(IRDMDevice target, PDSection get_response, ChangedSource changedSource)
    {
        // Converting to bool turns a numeric field into false for zero and true for any other
        // value.
        target.SetOrCreateProperty( "Identify", ( bool ) Convert.ChangeType( get_response[ "Identify" ], typeof( bool ) ), changedSource );
    }
}
