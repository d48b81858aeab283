/*
 * Runs a cancellable asynchronous job for one RDM device and exposes its device, progress, running
 * flag, underlying task, cancellation source and factory as properties of a property bag. The
 * public constructor takes the job as a factory, while the protected one leaves it unset, so a
 * subclass must assign TaskFactory before Start is called. Start creates a fresh cancellation
 * source, resets progress to 0, invokes the factory with this object as the progress sink and
 * awaits the job. Cancel signals the token, and Dispose cancels and then releases the source.
 */
using Core;
using Core.Ext;
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace RDM
{
    public abstract class DeviceTask : PropertyBag, IProgress<float>
    {
        public DeviceTask(IRDMDevice d, Func<IProgress<float>, CancellationToken, Task> taskFactory)
        {
            DeviceProperty = AddCompileTimeProperty<IRDMDevice>("Device", null);
            ValueProperty = AddCompileTimeProperty("Value", 0f);
            IsRunningProperty = AddCompileTimeProperty("IsRunning", false);
            UnderlyingTaskProperty = AddCompileTimeProperty<Task>("UnderlyingTask", null);
            CtsProperty = AddCompileTimeProperty<CancellationTokenSource>("Cts", null);
            TaskFactoryProperty = AddCompileTimeProperty<Func<IProgress<float>, CancellationToken, Task>>("TaskFactory", null);
            Device = d;
            // The factory is required here, so a null factory fails at construction rather than
            // later inside Start.
            TaskFactory = taskFactory ?? throw new ArgumentNullException(nameof(taskFactory));
        }

        protected DeviceTask(IRDMDevice d)
        {
            DeviceProperty = AddCompileTimeProperty<IRDMDevice>("Device", null);
            ValueProperty = AddCompileTimeProperty("Value", 0f);
            IsRunningProperty = AddCompileTimeProperty("IsRunning", false);
            UnderlyingTaskProperty = AddCompileTimeProperty<Task>("UnderlyingTask", null);
            CtsProperty = AddCompileTimeProperty<CancellationTokenSource>("Cts", null);
            TaskFactoryProperty = AddCompileTimeProperty<Func<IProgress<float>, CancellationToken, Task>>("TaskFactory", null);
            Device = d;
        }

        [Internal]
        public IProperty<IRDMDevice> DeviceProperty = null!;
        public IRDMDevice Device { get => DeviceProperty.Value; set => DeviceProperty.Value = value; }

        /// <summary>
        /// Universe, PortId and Controller are looked up through Device's parents on every read, so
        /// they need Device to be set and placed in a parent tree.
        /// </summary>
        public IRDMUniverse Universe => Device.FindParent<IRDMUniverse>();
        public ushort PortId => Universe.PortId;
        public IController Controller => Device.FindParent<IController>();

        [Internal()]
        public IProperty<float> ValueProperty = null!;
        public float Value { get => (float)ValueProperty.Value; set => ValueProperty.Value = value; }

        [Internal()]
        public IProperty<bool> IsRunningProperty = null!;
        public bool IsRunning { get => IsRunningProperty.Value; set => IsRunningProperty.Value = value; }

        [Internal]
        public IProperty<Task> UnderlyingTaskProperty = null!;
        public Task UnderlyingTask { get => UnderlyingTaskProperty.Value; protected set => UnderlyingTaskProperty.Value = value; }

        [Internal()]
        public IProperty<CancellationTokenSource> CtsProperty = null!;
        protected CancellationTokenSource Cts { get => CtsProperty.Value; set => CtsProperty.Value = value; }
        /// <summary>
        /// Before the first Start, or after Dispose, Cts is null and the token falls back to
        /// CancellationToken.None, which never signals.
        /// </summary>
        public CancellationToken Token => Cts?.Token ?? CancellationToken.None;

        [Internal()]
        public IProperty<Func<IProgress<float>, CancellationToken, Task>> TaskFactoryProperty = null!;
        protected Func<IProgress<float>, CancellationToken, Task> TaskFactory { get => TaskFactoryProperty.Value; set => TaskFactoryProperty.Value = value; }

        public virtual async Task Start()
        {
            try
            {
                // Only an unfinished previous task blocks a restart; a completed, faulted or
                // cancelled one lets Start run again with a new source.
                if (UnderlyingTask is { IsCompleted: false })
                    throw new InvalidOperationException("Task is already running.");

                Cts?.Dispose();
                Cts = new CancellationTokenSource();

                IsRunning = true;
                Report(0f);

                // The task passes itself as the progress sink, so the job's reports go through
                // Report and end up clamped in Value.
                UnderlyingTask = TaskFactory(this, Cts.Token);
                await UnderlyingTask;
            }
            finally
            {
                // IsRunning is cleared whether the job completes, faults or is cancelled; any
                // exception still propagates to the caller of Start.
                IsRunning = false;
            }
        }

        public void Cancel()
        {
            if (Cts is null || UnderlyingTask is null)
                return;

            Cts.Cancel();
            // Cancel only signals the token and does not await the job, so IsRunning and Value are
            // reset at once while the job may still be finishing.
            IsRunning = false;
            Report(0f);
        }
#nullable disable

        /// <summary>
        /// Progress is clamped into 0..1, so a report of 1.5 is stored as 1 and -0.2 as 0.
        /// </summary>
        public void Report(float value)
            => Value = Math.Clamp(value, 0f, 1f);

        public override void Dispose()
        {
            // Cancel runs first so the token is signalled before its source is disposed.
            Cancel();
            Cts?.Dispose();
            Cts = null;
            base.Dispose();
        }
    }
}
