/*
 * Discovery module for the newer FTC parameter ids. It applies when the line's discovery
 * parameters pass a ContainsRange check against five FTC ids. It then creates a non-legacy
 * FTC_Directory, registers it as FTCDirectory on the device's base object and builds it.
 */
using System.Threading;
using System.Threading.Tasks;
using Core;
using Core.Ext;
using RDM.FTC;

namespace RDM;

public class FTC_Discovery : IDiscoveryModule
{
    public bool AppliesTo(IRDMDeviceLine device)
    {
        return device.DiscoveryParameters.ContainsRange(new[] { ParameterId.FTC_FILELIST, ParameterId.FTC_INITIATE,
            ParameterId.FTC_TRANSFER_UPLOAD, ParameterId.FTC_COMMIT, ParameterId.FTC_CANCEL });
    }

    public async Task Discover(IRDMDeviceLine device, bool discoverParallel, CancellationToken c = default)
    {
        var parentObject = device.BaseObject;

        var ftcDir = CObject.Create<FTC_Directory>();
        ftcDir.UseLegacyAPI = false;

        parentObject.GetOrCreateProperty<FTC_Directory>("FTCDirectory", ftcDir);

        await ftcDir.Build(discoverParallel, c);
    }
}
