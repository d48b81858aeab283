/*
 * Simulates downloads and uploads with fixed timings instead of talking to a device, while keeping
 * the same permission checks and progress reporting as real sessions. Neither class moves data:
 * each one only advances CurrentOffset by TransferBlockSize after each inter-packet delay until
 * FileSize is reached. The upload also steps OwnerTask through its update states and completes
 * UpdateCompleted before its commit wait.
 */
using Core;
using Core.Ext;
using RDM.DeviceComponents.FTC;

namespace RDM.FTC;

public class FTC_DummyDownload : FTC_Session
{
    public FileSlot Source;
    public BinaryWriter Target;
    public bool TestMode;

    public FTC_DummyDownload(UpdateTask ut, BinaryWriter target, bool testMode) : base(ut)
    {
        Target = target;
        Source = ut.Target;
        TestMode = testMode;
    }

    protected override async Task RunImpl(IProgress<float>? progress = null, CancellationToken c = default)
    {
        (Source.Capabilities.HasFlag(FTC_Responder_Capabilities.Accept_Download) ||
         Source.FTCDirectory.OverridePermissions).ThrowIfFalse($"Slot {Source.FullName} does not support Download.");

        Parameters.FileSize = 100_000;
        Parameters.InitialDelayTime = 2000;
        Parameters.TransferBlockSize = 212;
        Parameters.InterPacketDelayTime = 25;
        Parameters.ValidationDelay = 2000;

        Log.Debug($"Waiting InitialDelayTime: {Parameters.InitialDelayTime}ms.", Device.RdmUid.ToString());

        await Task.Delay((int)Parameters.InitialDelayTime, c);

        //Simulate transfer
        uint offset = 0;

        // With FileSize 100000 and block size 212 this runs 472 times, taking about 2000 + 472 ×
        // 25 = 13800 ms in total. The last offset is 100064, so the final progress reported is
        // just above 1.
        do
        {
            await Task.Delay((int)Parameters.InterPacketDelayTime, c);

            offset += Parameters.TransferBlockSize;

            Parameters.CurrentOffset = offset;

            progress?.Report((float)Parameters.Progress);
        } while (offset < Parameters.FileSize);

        Log.Write("Dummy download finished.", Device.RdmUid.ToString());
    }
}

public class FTC_DummyUpload : FTC_Upload
{
    public FTC_DummyUpload(UpdateTask ut, bool applyUpdate) : base(ut, applyUpdate)
    {
    }

    protected override async Task RunImpl(IProgress<float>? progress = null, CancellationToken c = default)
    {
        (FileSlot.Capabilities.HasFlag(FTC_Responder_Capabilities.Accept_Upload) ||
         FTCDirectory.OverridePermissions).ThrowIfFalse($"Slot {FileSlot.FullName} does not support Upload");

        OwnerTask.UpdateState = UpdateState.FTC_WAIT_FOR_INITIATE;
        // The file size is a quarter of the source stream length: 10000 bytes give 2500, which at
        // 255 bytes per step takes 10 steps of 100 ms.
        Parameters.FileSize = (uint)Source.BaseStream.Length / 4;
        Parameters.InitialDelayTime = 200;
        Parameters.TransferBlockSize = 255;
        Parameters.InterPacketDelayTime = 100;
        Parameters.ValidationDelay = 200;

        var commitTime = 5000;

        Log.Debug($"Waiting InitialDelayTime: {Parameters.InitialDelayTime}ms.", Device.RdmUid.ToString());

        await Task.Delay((int)Parameters.InitialDelayTime, c);

        OwnerTask.UpdateState = UpdateState.UPDATING;

        await UpdateLoop(progress, c);

        OwnerTask.UpdateState = UpdateState.FTC_WAIT_FOR_VALIDATION;

        Log.Write($"Waiting for validation delay time {Parameters.ValidationDelay}.", Device.RdmUid.ToString());

        await Task.Delay((int)Parameters.ValidationDelay, c);

        // Completion is signalled after validation and before the commit wait, so anything
        // awaiting it may resume before the state reaches SUCCESS.
        UpdateCompleted.SetResult(true);

        OwnerTask.UpdateState = UpdateState.FTC_WAIT_FOR_COMMIT;

        Log.Write($"Waiting commit time {commitTime}.", Device.RdmUid.ToString());

        await Task.Delay(commitTime, c);

        Log.Write("Dummy upload finished.", Device.RdmUid.ToString());

        OwnerTask.UpdateState = UpdateState.SUCCESS;
    }

    protected async Task UpdateLoop(IProgress<float>? progress = null, CancellationToken c = default)
    {
        uint offset = 0;

        // Unlike the dummy download's do-while, a FileSize of 0 skips the loop and reports no
        // progress.
        while (offset < Parameters.FileSize)
        {
            await Task.Delay((int)Parameters.InterPacketDelayTime, c);

            offset += Parameters.TransferBlockSize;

            Parameters.CurrentOffset = offset;

            progress?.Report(Parameters.Progress);
        }
    }
}
