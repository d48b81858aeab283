/*
 * Maps between a device and parameter data: MapTo applies a get response, and MapFrom fills a set
 * request.
 */
using RDM.PID.PD;

namespace RDM;

public interface IPDMapper
{
    bool AppliesTo(ParameterId pid);

    void MapTo(IRDMDevice target, PDSection get_response, Core.ChangedSource changedSource);
	void MapFrom(IRDMDevice source, PDSection set_request);
}
