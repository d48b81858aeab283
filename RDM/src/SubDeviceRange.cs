namespace RDM;

/// <summary>
/// Which sub-device numbers a parameter may be addressed to.
/// </summary>
public enum SubDeviceRange : short
{
    /// <summary>
    /// This is used only by the Transactor to indicate a message is not processed.
    /// </summary>
    UNDEFINED = -1,

    /// <summary>
    /// Sub-device range can be only the root device.
    /// </summary>
    ROOT_DEVICE = 1,

    /// <summary>
    /// Sub-device range can be the root device or all sub-devices.
    /// </summary>
    ROOT_OR_ALL_SUBDEVICE = 2,

    /// <summary>
    /// Sub-device range can be a specific sub-device or root device.
    /// </summary>
    ROOT_OR_SUBDEVICE = 3,

    /// <summary>
    /// Sub-device range can be any sub-device value.
    /// </summary>
    ONLY_SUBDEVICES = 4
}
