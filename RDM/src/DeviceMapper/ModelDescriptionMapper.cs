/*
 * Takes the model description text from a DEVICE_MODEL_DESCRIPTION GET response and uses it as the
 * device's name; the reverse direction throws.
 */
using Core;
using RDM.PID.PD;
using System;

namespace RDM.DeviceMapper;

public class ModelDescriptionMapper : IPDMapper
{
    public bool AppliesTo(ParameterId pid)
    {
        return pid == ParameterId.DEVICE_MODEL_DESCRIPTION;
    }

    public void MapTo(IRDMDevice target, PDSection get_response, ChangedSource changedSource)
    {
        var desc =(string) get_response[ "DeviceModelDescription" ];

        // Overwrites any earlier name.
        target.Name = desc;
    }
    public void MapFrom(IRDMDevice source, PDSection set_request)
    {
        throw new NotSupportedException();
    }
}
