namespace CalraNo.telrebex.RDM.Ftc;

/// <summary>
/// CRC-16/CCITT-FALSE of the file transfer: polynomial 0x1021, initial value 0xFFFF, no reflection,
/// no final xor ("123456789" gives 0x29B1).
/// </summary>
public static class CRC16
{
    public static ushort Calculate(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
        }

        return crc;
    }
}
