/*
 * Byte status codes for file-transfer responses. The inline comments group them into command
 * responses, nonmodal errors, general errors, write errors and packet errors.
 */
namespace RDM.DeviceComponents.FTC
{
    public enum FTC_ResponseStatus : byte
    {
        /* command responses */
        FTC_RS_STATUSOK = 0x00,
        FTC_RS_INITOK_UL = 0x01,
        FTC_RS_INITOK_DL = 0x02,
        FTC_RS_STATUS_INPROGRESS = 0x03,
        FTC_RS_TRANSFER_COMPLETE = 0x04,
        FTC_RS_MODAL_ERROR = 0x05,
        FTC_RS_SWITCH_TO_BOOTLOADER = 0x06,

        /* nonmodal error codes */
        FTC_RS_SESSIONID_MISMATCH = 0x07,
        FTC_RS_UNSUPPORTED_FILEID = 0x08,

        /* error codes */
        FTC_RS_FILE_NOT_COMPATIBLE = 0x09,
        FTC_RS_FILE_NOT_AVAILABLE = 0x0A,
        FTC_RS_PACKET_CRC_ERROR = 0x0B,
        FTC_RS_FILE_CRC_ERROR = 0x0C,

        /// <summary>
        /// After 0x0D the codes jump to 0x10. Casting 0x0E or 0x0F gives an unnamed value whose
        /// ToString is just the number.
        /// </summary>
        FTC_RS_VALIDATION_ERROR = 0x0D,

        /* write errors */
        FTC_RS_E137_LOCKACTIVE = 0x10,
        FTC_RS_OTHER_LOCKACTIVE = 0x11,
        FTC_RS_WRITE_PROTECT = 0x12,

        /* write and execution errors */
        FTC_RS_INVALID_DIRECTION = 0x13,

        /* packet errors */
        FTC_RS_OFFSET_ERROR = 0x14,
        FTC_RS_FILESIZE_ERROR = 0x15,
        FTC_RS_FTCVERSION_ERROR = 0x16,

        FTC_RS_FILE_CRC_NOT_SUPPORTED = 0x17,
        FTC_RS_DOWNLOAD_KEY_REQUIRED = 0x18,

        FTC_RS_DOWNLOAD_FILE_CRC = 0x19,
        FTC_RS_DOWNLOAD_COMMAND_ERROR = 0x1A,



        /// <summary>
        /// Bytes 0x1B to 0x7E have no member, so only 0x7F and 0x80 are named above the contiguous
        /// block.
        /// </summary>
        FTC_RS_UNRESOLVED_ERROR = 0x7F,
        /// <summary>
        /// Bytes 0x81 to 0xFF cast to unnamed values, so a switch over this enum reaches its
        /// default branch for them.
        /// </summary>
        FTC_RS_MANUFACTURER_SPECIFIC = 0x80,
    }
}
