/*
 * A 32-bit flags word for file-transfer capabilities, with each member a single bit. A full
 * capability set is the bitwise OR of the members that apply.
 */
using System;

namespace RDM.DeviceComponents.FTC
{
    /// <summary>
    /// [Flags] makes ToString list the set members, so 0x00000003 prints as "Accept_Upload,
    /// Accept_Download". Test one bit with (caps &amp; Process_FileCRC) != 0.
    /// </summary>
    [Flags]
    public enum FTC_Responder_Capabilities : uint
    {
        Accept_Upload = 0x00000001,
        Accept_Download = 0x00000002,
        Process_FileCRC = 0x00000004,
        Process_PacketCRC = 0x00000008,
        Generate_FileCRC = 0x00000010,
        Generate_PacketCRC = 0x00000020,
        DownloadKey  = 0x00000040,
        BootloaderSwitch = 0x00000080,
        NSC_NoInterleave = 0x00000100,
        NSC_Ignore = 0x00000200,
        Functional_Limit = 0x00000400,

        /// <summary>
        /// Reserved bits carry names too, so each of the 32 bits, from 0x00000001 to 0x80000000,
        /// has exactly one member.
        /// </summary>
        Reserved1 = 0x00000800,
        E137_Lock = 0x00001000,
        OtherLock = 0x00002000,
        Reserved2 = 0x00004000,
        AcceptBroadcasts = 0x00008000,
        FailMayBrick = 0x00010000,
        AlternateErrorRecovery = 0x00020000,

        Reserved3 = 0x00040000,
        Reserved4 = 0x00080000,
        Reserved5 = 0x00100000,
        Reserved6 = 0x00200000,
        Reserved7 = 0x00400000,

        TestModeSupported = 0x00800000,
        Reserved8 = 0x01000000,
        Reserved9 = 0x02000000,
        Reserved10 = 0x04000000,

        /// <summary>
        /// The top five bits, 0x08000000 to 0x80000000, are manufacturer specific. 0x80000000 fits
        /// because the base type is uint, not int.
        /// </summary>
        ManufacturerSpecific1 = 0x08000000,
        ManufacturerSpecific2 = 0x10000000,
        ManufacturerSpecific3 = 0x20000000,
        ManufacturerSpecific4 = 0x40000000,
        ManufacturerSpecific5 = 0x80000000
    }
}
