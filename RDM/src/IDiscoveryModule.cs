/*
 * A discovery strategy: AppliesTo tests a line, and Discover runs asynchronously, optionally in
 * parallel, and can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RDM;

public interface IDiscoveryModule
{
	bool AppliesTo(IRDMDeviceLine device);

	Task Discover(IRDMDeviceLine device, bool discoverParallel, CancellationToken c = default);
}
