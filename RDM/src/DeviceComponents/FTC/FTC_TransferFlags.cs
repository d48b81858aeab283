/*
 * 16-bit transfer flags in which upload is zero, so HasFlag(FTC_TF_UPLOAD) is true for every
 * value.
 */
using System;

namespace RDM.DeviceComponents.FTC
{
    [Flags]
    public enum FTC_TransferFlags : ushort
    {
        FTC_TF_UPLOAD = 0x0000,
        FTC_TF_TESTMODE = 0x0001,
        FTC_TF_DOWNLOAD = 0x0002
    }
}
