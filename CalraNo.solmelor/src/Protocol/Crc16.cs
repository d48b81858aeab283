using System;

namespace CalraNo.solmelor.Protocol;

/// <summary>
/// CRC-16/MODBUS checksum used by IPT data frames.
/// </summary>
/// <remarks>
/// Algorithm parameters: polynomial 0x8005, initial value 0xFFFF,
/// reflected input and output, no final XOR. The check value of the ASCII string "123456789" is 0x4B37.
/// </remarks>
public static class Crc16
{
    /// <summary>Reflected form of the CRC-16/MODBUS polynomial 0x8005.</summary>
    private const ushort ReflectedPolynomial = 0xA001;

    /// <summary>Initial value of the CRC register defined by the protocol.</summary>
    private const ushort InitialValue = 0xFFFF;

    /// <summary>
    /// 256-entry lookup table built once, so Compute handles a byte per step instead of a bit per
    /// step.
    /// </summary>
    private static readonly ushort[] Table = CreateTable();

    /// <summary>Calculates the checksum of the given bytes.</summary>
    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        ushort crc = InitialValue;

        foreach (byte value in data)
        {
            // Reflected table-driven update: the low byte of the register is combined with the
            // input byte to pick the table entry.
            crc = (ushort)((crc >> 8) ^ Table[(crc ^ value) & 0xFF]);
        }

        // An empty input returns the initial value 0xFFFF; MODBUS applies no final XOR.
        return crc;
    }

    private static ushort[] CreateTable()
    {
        ushort[] table = new ushort[256];

        for (int index = 0; index < table.Length; index++)
        {
            ushort entry = (ushort)index;

            for (int bit = 0; bit < 8; bit++)
            {
                // Shifts right because the algorithm is reflected; XORing the reflected polynomial
                // replaces a left-shifting 0x8005 step.
                entry = (entry & 1) != 0 ? (ushort)((entry >> 1) ^ ReflectedPolynomial) : (ushort)(entry >> 1);
            }

            table[index] = entry;
        }

        return table;
    }
}
