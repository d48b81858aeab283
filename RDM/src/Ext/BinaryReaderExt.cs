/*
 * Computes a CRC16 over a reader's whole stream once and caches it per reader, restoring the
 * stream position so callers can ask for it mid-read.
 */
using Core.Net.Misc;
using System.Net.Security;
using System.Runtime.CompilerServices;

namespace RDM.Ext;

public static class BinaryReaderExt
{
    /// <summary>
    /// Weak keys let a cached CRC drop out once its reader is collected.
    /// </summary>
    private static ConditionalWeakTable<BinaryReader, StrongBox<ushort>> CrcCache = new ConditionalWeakTable<BinaryReader, StrongBox<ushort>>();

    public static ushort GetCRC(this BinaryReader r)
    {
        if (CrcCache.TryGetValue(r, out var cached))
            return cached.Value;

        var pos = r.BaseStream.Position;
        r.BaseStream.Seek(0, SeekOrigin.Begin);

        var crc = CRC16.Calculate(r);

        r.BaseStream.Seek(pos, SeekOrigin.Begin);

        CrcCache.Add(r, new StrongBox<ushort>(crc));

        return crc;
    }
}
