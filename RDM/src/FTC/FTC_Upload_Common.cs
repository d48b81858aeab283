/*
 * Drives the full upload for a file slot: check permission, query for an already open device
 * session and resolve that conflict, initiate a new session, wait the initial delay, let the
 * subclass's UpdateLoop send the data, wait the validation delay, commit, compare CRCs, then wait
 * for the device to reboot and re-poll it. OwnerTask.UpdateState advances at each stage.
 * TransferComplete finishes after UpdateLoop returns, and UploadComplete after the CRC check. Both
 * are cancelled or faulted when the run ends early.
 */
using Core;
using Core.Ext;
using Core.Misc;
using Core.Net.Misc;
using RDM.DeviceComponents.FTC;
using RDM.Ext;
using RDM.PID.PD;
using System.Reactive.Linq;

namespace RDM.FTC;

public abstract class FTC_Upload_Common : FTC_Upload
{
    protected abstract Task UpdateLoop(IProgress<float> progress = null, CancellationToken c = default);

    public FTC_Upload_Common(UpdateTask ut, bool applyUpdate) : base(ut, applyUpdate)
    {

    }

    protected override async Task RunImpl(IProgress<float> progress = null, CancellationToken c = default)
    {
        // Upload is allowed if the slot advertises Accept_Upload or the directory overrides
        // permissions.
        try
        {
            (this.FileSlot.Capabilities.HasFlag(FTC_Responder_Capabilities.Accept_Upload)
                || this.FTCDirectory.OverridePermissions).ThrowIfFalse($"Slot {FileSlot.FullName} does not support Upload");

            FTC_TransferFlags transferFlags = FTC_TransferFlags.FTC_TF_UPLOAD;

            if (Parameters.TestMode)
            {
                transferFlags |= FTC_TransferFlags.FTC_TF_TESTMODE;
            }

            {
                // A GET initiate learns whether the device already has a session open before a new
                // one is set up.
                var d = await this.GetInitiate(transferFlags, this.FileSlot.FileId, c);
                var existingSessionId = (FTC_SessionId)d["SessionId"];

                if (existingSessionId != FTC_SessionId.FTC_DEF_NO_SESSIONID_OFFERED)
                {
                    Log.Warning($"Device has running FTC session with ID {existingSessionId}.", Device.RdmUid.ToString());

                    var conflictContext = new FTC_SessionConflictContext
                    {
                        ExistingSessionId = existingSessionId,
                        Device = Device,
                        FileSlot = FileSlot,
                        RequestedTransferFlags = transferFlags
                    };

                    // Default when there is no module, or no handler answers: cancel the existing
                    // session and continue.
                    FTC_SessionConflictResolution resolution = FTC_SessionConflictResolution.CancelExistingAndContinue;

                    var rdmModule = CModules.Get<RDMModule>();

                    if (rdmModule is not null)
                    {
                        try
                        {
                            // The handler's first answer is used; if the call throws, the default
                            // stays in place.
                            resolution = await rdmModule.ResolveFTCSessionConflict.Handle(conflictContext).FirstAsync();
                        }
                        catch (Exception ex)
                        {
                            Log.Debug("No interaction handler registered. Using default behavior: Cancel existing session.", Device.RdmUid.ToString());
                        }
                    }

                    if (resolution == FTC_SessionConflictResolution.AbortCurrentAttempt)
                    {
                        Log.Write("User chose to abort current FTC session attempt.", Device.RdmUid.ToString());
                        // Thrown as a cancellation, so this run and Run take their cancel paths
                        // and set state NONE rather than ERROR.
                        throw new OperationCanceledException("FTC session aborted by user due to existing session conflict.");
                    }

                    Log.Write($"Canceling existing FTC session {existingSessionId}.", Device.RdmUid.ToString());

                    await this.Cancel((byte)existingSessionId, c);
                }
            }

            // The initiate reply is copied into Parameters, and later steps read SessionId,
            // TransferBlockSize and the delays from there.
            var pd = await this.SetInitiate(Source, transferFlags, this.FileSlot.FileId, c);
            Parameters.Assign(pd);

            // File size comes from the local stream, not from the device reply.
            Parameters.FileSize = (uint)Source.BaseStream.Length;

            if (this.FTCDirectory.InterPacketDelayOverride.Enabled)
            {
                Parameters.InterPacketDelayTime = this.FTCDirectory.InterPacketDelayOverride.OverrideValue;
            }

            // Rewound so UpdateLoop starts sending from offset 0, whatever SetInitiate did with
            // the reader.
            Source.BaseStream.Seek(0, SeekOrigin.Begin);

            Log.Debug($"Waiting InitialDelayTime: {Parameters.InitialDelayTime}ms.", Device.RdmUid.ToString());
            this.OwnerTask.UpdateState = UpdateState.FTC_WAIT_FOR_INITIATE;

            // Delay values are milliseconds cast to int; cancelling during any wait ends the run
            // through the cancel handler.
            await Task.Delay((int)Parameters.InitialDelayTime, c);

            this.OwnerTask.UpdateState = UpdateState.UPDATING;
            await UpdateLoop(progress, c);
            TransferCompleted.TrySetResult(true);

            Log.Debug($"Waiting for validation delay time {Parameters.ValidationDelay}.", Device.RdmUid.ToString());
            this.OwnerTask.UpdateState = UpdateState.FTC_WAIT_FOR_VALIDATION;
            await Task.Delay((int)Parameters.ValidationDelay, c);

            // Flags are rebuilt for the commit with the same values that were used at initiation.
            transferFlags = FTC_TransferFlags.FTC_TF_UPLOAD;
            if (Parameters.TestMode)
            {
                transferFlags |= FTC_TransferFlags.FTC_TF_TESTMODE;
            }
            // ApplyUpdate true sends a SET commit, otherwise a GET commit; either reply supplies
            // status, ResponseData and the device's file CRC.
            var response = await (ApplyUpdate == true ? this.SetCommit(Parameters.SessionId, transferFlags, c) : this.GetCommit(Parameters.SessionId, transferFlags, c));

            var status = (FTC_ResponseStatus)response["ResponseStatus"];

            // The invalid-CRC test expects the CRC error and checks it below.
            if (status != FTC_ResponseStatus.FTC_RS_STATUSOK && !(FTCDirectory.Tests.InvalidFileCrcTest && status == FTC_ResponseStatus.FTC_RS_FILE_CRC_ERROR))
            {
                throw new Exception($"FTC Commit failed with status {status}.");
            }

            // Used below as the device's boot time in milliseconds after the commit.
            uint deviceBootTimeAfterUploadMS = (uint)response["ResponseData"];

            ushort receiverCrc = (ushort)response["CalculatedFileCRC"];
            // CRC over the whole local firmware, computed once per reader; the read position is
            // preserved.
            ushort controllerCrc = Source.GetCRC();

            // In the invalid-file-CRC test the expected CRC is replaced by the scrambled local
            // CRC, so the comparison below passes only if the device returned that value.
            if (FTCDirectory.Tests.InvalidFileCrcTest)
            {
                var thisIsWrong = Misc.Scramble(controllerCrc);
                if (receiverCrc == thisIsWrong)
                {
                    Log.Warning($"Receiver returned altered crc {thisIsWrong} instead of actual file crc {receiverCrc}.", Device.RdmUid.ToString());
                }

                if (status != FTC_ResponseStatus.FTC_RS_FILE_CRC_ERROR)
                {
                    Log.Warning($"Status response FTC_RS_FILE_CRC_ERROR expected. Got {status} instead.", Device.RdmUid.ToString());
                }
                controllerCrc = thisIsWrong;
            }

            Log.Write($"ReceiverCRC: {receiverCrc} ControllerCRC: {controllerCrc}", Device.RdmUid.ToString());

            if (receiverCrc != controllerCrc)
            {
                throw new Exception($"Receiver CRC {receiverCrc} does not match file CRC {controllerCrc}.");
            }

            // The upload counts as complete before the reboot wait; a later failure leaves this
            // task unchanged, because TrySetException does nothing on a completed task.
            UpdateCompleted.SetResult(true);

            Log.Write($"Waiting commit time {deviceBootTimeAfterUploadMS}.", Device.RdmUid.ToString());
            var additionalCommitWaitTime = CModules.Get<RDMModule>().Settings.AdditionalCommitWaitTime;

            // Boot wait is the device time plus the configured extra seconds, with negative extras
            // clamped to 0; for example, 5000 ms with 10 s extra gives 15000 ms.
            int deviceBootWaitTime = (int)deviceBootTimeAfterUploadMS + Math.Max(0, additionalCommitWaitTime * 1000);
            OwnerTask.UpdateState = UpdateState.FTC_WAIT_FOR_COMMIT;

            Log.Write("Wait for device reboot.", null);

            PDSection pollNameRequest = PIDDefinition.Get(ParameterId.DEVICE_INFO).CreateGetRequest();

            Log.Write("Wait for commit time.", null);

            var sw = DateTime.Now;

            await Task.Delay(deviceBootWaitTime, c);

            // The DEVICE_INFO reply is mapped onto the device model before the full property poll.
            pollNameRequest = await this.DeviceLine.RDMRequest(pollNameRequest, TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(3), c);

            // Measured from before the fixed wait, so it includes deviceBootWaitTime.
            var timeUntilAnswer = DateTime.Now - sw;

            PDMapper.MapTo(Device, pollNameRequest, ChangedSource.NETWORK);

            Log.Write($"Wait for device reboot took {timeUntilAnswer.TotalSeconds} seconds.", Device.RdmUid.ToString());
            await Device.GetComponent<RDMDevice>().PollProperties(pollParallel: false, includeDevInfo: false, c);

            Log.Write("Upload finished.", Device.RdmUid.ToString());

            OwnerTask.UpdateState = UpdateState.SUCCESS;
        }
        catch (OperationCanceledException ex)
        {
            // Both completion tasks are cancelled so awaiters see cancellation; the Try variants
            // tolerate tasks that were already set.
            TransferCompleted.TrySetCanceled();
            UpdateCompleted.TrySetCanceled();
            OwnerTask.UpdateState = UpdateState.NONE;
            throw;
        }
        catch (Exception ex)
        {
            // Faulting an already completed task does nothing, so TransferComplete stays true when
            // only the commit step fails.
            TransferCompleted.TrySetException(ex);
            OwnerTask.UpdateState = UpdateState.ERROR;
            UpdateCompleted.TrySetException(ex);
            throw;
        }
    }
}
