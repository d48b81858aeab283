/*
 * Wraps a discovery job that takes only a cancellation token as a device task, ignoring the
 * progress sink.
 */
using Core;
using RDM.PID.PD;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RDM
{
    public class DiscoveryTask : DeviceTask
    {

        public DiscoveryTask(IRDMDevice device, Func<CancellationToken, Task> work) : base(device, (progress, ct) => work(ct))
        {
        }
    }
}
