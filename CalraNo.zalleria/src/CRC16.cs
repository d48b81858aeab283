namespace CalraNo.zalleria
{
    /// <summary>
    /// CRC-16/CCITT-FALSE over the fixture's tag areas: polynomial 0x1021, initial value 0xFFFF, no
    /// reflection, no final XOR ("123456789" gives 0x29B1).
    /// </summary>
    public static class CRC16
    {
        public static ushort Calculate(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
