/*
 * Two reserved file-id bytes: 0x00 when no file is offered, and 0xFF for multiple files.
 */
namespace RDM.DeviceComponents.FTC
{
    public enum FTC_FileId : byte
    {
        FTC_DEF_NO_FILEID_OFFERED = 0x00,
        FTC_DEF_MULTIPLE_FILEID = 0xFF
    }
}
