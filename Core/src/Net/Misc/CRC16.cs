namespace Core.Net.Misc;

/// <summary>
/// CRC-16/CCITT-FALSE as the devices of this family use it: polynomial 0x1021, start value 0xFFFF,
/// no reflection, no final xor ("123456789" gives 0x29B1). Bytes are fed one at a time.
/// </summary>
public class CRC16
{
    public ushort Result { get; private set; } = 0xFFFF;

    public void Consume(byte b)
    {
        var crc = (ushort)(Result ^ (b << 8));
        for (var i = 0; i < 8; i++)
            crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        Result = crc;
    }

    public static ushort Calculate(byte[] data)
    {
        var crc = new CRC16();
        foreach (var b in data)
            crc.Consume(b);
        return crc.Result;
    }

    /// <summary>
    /// Reads from the current position to the end of the stream.
    /// </summary>
    public static ushort Calculate(BinaryReader r) => r.CalculateCRC();
}
