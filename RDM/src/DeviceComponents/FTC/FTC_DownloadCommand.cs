/*
 * Byte codes for download requests: the next packet, a resend of the last packet, or the file CRC.
 * Zero is reserved.
 */
namespace RDM.DeviceComponents.FTC
{
    public enum FTC_DownloadCommand : byte
    {
        RESERVED = 0x00,
        FTC_TD_GET_NEXT_PACKET = 0x01,
        FTC_TD_RESEND_LAST_PACKET = 0x02,
        FTC_TD_GET_FILE_CRC = 0x03
    }
}
