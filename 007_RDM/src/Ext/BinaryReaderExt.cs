using Core.Net.Misc;
using System.Net.Security;

namespace RDM.Ext;

public static class BinaryReaderExt
{
    /// <summary>
    /// Cached per reader instance; the value is never recomputed, so a reader's stream must not
    /// change after the first call.
    /// </summary>
    private static Dictionary<BinaryReader, ushort> Crcs = new Dictionary<BinaryReader, ushort>();

    public static ushort GetCRC(this BinaryReader r)
    {
        if (Crcs.TryGetValue(r, out var crc))
            return crc;

        // The position is saved and restored so a caller in the middle of reading is not
        // disturbed.
        var pos = r.BaseStream.Position;
        r.BaseStream.Seek(0, SeekOrigin.Begin);

        crc = CRC16.Calculate(r);

        r.BaseStream.Seek(pos, SeekOrigin.Begin);

        Crcs.Add(r, crc);

        return crc;
    }
}
