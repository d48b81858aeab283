/*
 * 16-bit reasons for refusing a request, numbered 0x0000 to 0x000B without gaps.
 */
namespace RDM.PID.CompileTime.ESTA
{
    public enum NackReasonCodes: ushort
    {
        NR_UNKNOWN_PID = 0x0000,
        NR_FORMAT_ERROR = 0x0001,
        NR_HARDWARE_FAULT = 0x0002,
        NR_PROXY_REJECT = 0x0003,
        NR_WRITE_PROTECT = 0x0004,
        NR_UNSUPPORTED_COMMAND_CLASS = 0x0005,
        NR_DATA_OUT_OF_RANGE = 0x0006,
        NR_BUFFER_FULL = 0x0007,
        /// <summary>
        /// The literal 0x008 equals 0x0008; the shorter form does not change the code.
        /// </summary>
        NR_PACKET_SIZE_UNSUPPORTED = 0x008,
        NR_SUB_DEVICE_OUT_OF_RANGE = 0x0009,
        NR_PROXY_BUFFER_FULL = 0x000A,
        NR_ACTION_NOT_SUPPORTED = 0x000B,
    }
}
