/*
 * Byte codes for parameter data types, numbered 0 to 8. Int32 is written 0x8 and follows UInt32 at
 * 7.
 */
using System;
using System.Text;

namespace RDM.PID.CompileTime.ESTA
{
    public enum Datatype: byte
    {
        None = 0x00,
        BitField = 0x01,
        Ascii = 0x02,
        Uint8 = 0x03,
        Int8 = 0x04,
        UInt16 = 0x05,
        Int16 = 0x06,
        UInt32 = 0x07,
        Int32 = 0x8,
    }
}
