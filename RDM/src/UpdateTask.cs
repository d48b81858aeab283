/*
 * Uploads firmware to a device's file slot as a device task that waits to be scheduled. Either
 * constructor fixes the target slot, from the FIRMWARE entry of the device's FTC directory or
 * given directly, and installs Update_Task as the factory. Once Start runs, the job marks itself
 * SCHEDULED and blocks on ScheduledGate until Schedule is called, then starts an upload session
 * and waits for it to complete.
 */
using Core;
using Core.Ext;
using RDM.FTC;
using RDM.PID.PD;
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace RDM
{
    public class UpdateTask : DeviceTask
    {
        public FileSlot Target;
        public byte[] Firmware;
        /// <summary>
        /// RunContinuationsAsynchronously keeps the waiting job from resuming inline on the thread
        /// that calls Schedule.
        /// </summary>
        public TaskCompletionSource ScheduledGate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Scheduled;

        [Internal]
        public IProperty<UpdateState> UpdateStateProperty = null!;
        public UpdateState UpdateState { get => UpdateStateProperty.Value; set => UpdateStateProperty.Value = value; }

        public UpdateTask(IRDMDevice device, byte[] firmware) : base(device)
        {
            UpdateStateProperty = AddCompileTimeProperty("UpdateState", UpdateState.NONE);

            var ftc_dir = device.GetProperty<FTC.FTC_Directory>("FTCDirectory").Value;

            Target = ftc_dir["FIRMWARE"];
            Firmware = firmware;

            TaskFactory = Update_Task;
        }

        public UpdateTask(FileSlot target, byte[] firmware) : base(target.FindParent<IRDMDevice>())
        {
            UpdateStateProperty = AddCompileTimeProperty("UpdateState", UpdateState.NONE);
            Target = target;
            Firmware = firmware;

            TaskFactory = Update_Task;
        }

        protected async Task Update_Task(IProgress<float> progress, CancellationToken c = default)
        {
            try
            {
                UpdateState = UpdateState.SCHEDULED;
                await ScheduledGate.Task.WaitAsync(c);

                // Dummy devices get a dummy upload mode; every other device uploads
                // asynchronously.
                var mode = Device.IsDummy
                             ? UploadMode.DUMMY
                             : UploadMode.ASYNC;

                var transfer = Target.CreateUploadSession(this, mode);
                // Run is not awaited; completion is observed through TransferComplete, and that
                // wait also honours the token.
                transfer.Run(progress, c);

                await transfer.TransferComplete.WaitAsync(c);                    
            }
            catch (TaskCanceledException)
            {
                UpdateState = UpdateState.NONE;
                throw;
            }
            catch (Exception e)
            {
                UpdateState = UpdateState.ERROR;
                throw new Exception("Update for " + Device.Name + " failed.", e);
            }
        }

        /// <summary>
        /// SetResult throws if the gate is already completed, so Schedule may be called only once
        /// per task.
        /// </summary>
        public void Schedule() => ScheduledGate.SetResult();
    }
}
