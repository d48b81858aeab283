/*
 * A plug-in that claims a parameter id and copies that parameter's description response onto a
 * device.
 */
using RDM.PID.PD;

namespace RDM;

public interface IDescriptionMapper
{
    bool AppliesTo(ParameterId pid);
    void MapDescriptionTo(IRDMDevice target, PDSection description_get_response);
}
