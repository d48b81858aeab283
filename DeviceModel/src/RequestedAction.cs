/*
 * Firmware source picked by the user, stored as a uint.
 */
using CalraNo.evvera;

namespace DeviceModel
{
    public enum RequestedAction : uint
    {
        None,
        UpdateFromCloud,
        UpdateFromFile
    }
}
