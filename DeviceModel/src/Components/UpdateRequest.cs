/*
 * Holds an update target as a plain value type with public fields: the RDM device to update and
 * the firmware image bytes meant for it.
 */
using CalraNo.evvera;
using DeviceModel.Model;
using DeviceModel.Services;
using RDM;
using RDM.FTC;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime;
using System.Threading.Channels;
using static System.Collections.Specialized.BitVector32;

namespace DeviceModel.Components
{
    public struct UpdateRequest
    {
        public IRDMDevice TargetDevice;
        public byte[] Firmware;
    }
}
