/*
 * Contract for a device object: identity and descriptive values, lock and dummy flags, and
 * asynchronous task control through RunTask and Cancel.
 */
using System;
using System.Threading.Tasks;
using Core;
using Core.Misc;
using RDM.DeviceMapper;

namespace RDM;

public interface IRDMDevice : ICObject
{
    DeviceTask ActiveTask { get; set; }

    bool IsCancelable { get; set; }

    /// <summary>
    /// DiscoveryCompleted has only a getter, so callers can invoke the Action but cannot replace it
    /// or attach handlers with +=.
    /// </summary>
    Action DiscoveryCompleted { get; }

    bool IsLocked { get; set; }

    bool IsDummy { get; set; }

    RdmUid RdmUid { get; set; }

    Version RdmVersion { get; set; }

    ushort DeviceModelId { get; set; }

    ProductCategory ProductCategory { get; set; }

    FirmwareVersion SoftwareVersion { get; set; }

    ushort DmxStartAddress { get; set; }

    bool Identify { get; set; }

    /// <summary>
    /// SensorCount and SubDeviceCount are marked [Internal], as the raw property handles in the
    /// device-mapper classes are.
    /// </summary>
    [Internal]
    byte SensorCount { get; set; }

    [Internal]
    ushort SubDeviceCount { get; set; }

    Task RunTask(DeviceTask task);

    Task Cancel();
}
