/*
 * Two reserved session-id bytes: 0x00 when no session is offered, and 0xFF for all sessions.
 */
namespace RDM.DeviceComponents.FTC
{
    public enum FTC_SessionId : byte
    {
        FTC_DEF_NO_SESSIONID_OFFERED = 0x00,
        FTC_DEF_SESSIONID_ALL = 0xFF
    }
}
