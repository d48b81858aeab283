/*
 * Feeds bytes into CRC16 until HasNext reports false, which leaves the reader at that point, and
 * returns the checksum.
 */
using Core.Ext;

namespace Core.Net.Misc;

public static class BinaryReaderExt
{
    public static ushort CalculateCRC(this BinaryReader breader)
    {
        var crc = new CRC16();
        
        while (breader.HasNext())
            crc.Consume(breader.ReadByte());

        return crc.Result;
    }
}
