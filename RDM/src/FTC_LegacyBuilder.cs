/*
 * Discovery module for the older FTC parameter ids. It applies when the line's discovery
 * parameters pass a ContainsRange check against the five _OLD ids. It then stores a new
 * FTC_Directory in legacy mode in the base object's FTCDirectory property and builds it.
 */
using System.Threading;
using System.Threading.Tasks;
using Core;
using Core.Ext;
using RDM.FTC;

namespace RDM;

public class FTC_LegacyBuilder : IDiscoveryModule
{
    public bool AppliesTo(IRDMDeviceLine device)
    {
        return device.DiscoveryParameters.ContainsRange(new[] { ParameterId.FTC_FILELIST_OLD, ParameterId.FTC_INITIATE_OLD,
            ParameterId.FTC_TRANSFER_UPLOAD_OLD,
            ParameterId.FTC_COMMIT_OLD, ParameterId.FTC_CANCEL_OLD });
    }

    public async Task Discover(IRDMDeviceLine device, bool discoverParallel, CancellationToken c = default)
    {
        var parentObject = device.BaseObject;
        // The property is set or created with a null value first, and the new directory is put
        // into its Value afterwards.
        var ftcDir = parentObject.SetOrCreateProperty("FTCDirectory", (FTC_Directory?)null);
        var directory = CObject.Create<FTC_Directory>();
        directory.UseLegacyAPI = true;
        ftcDir.Value = directory;

        await directory.Build(discoverParallel, c);

        Log.Write("Building Legacy Updater");
    }
}
