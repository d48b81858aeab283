using System;

namespace CalraNo.solmelor.Protocol;

/// <summary>
/// IEEE 802.3 CRC-32 checksum (zlib variant).
/// </summary>
/// <remarks>
/// Algorithm parameters: polynomial 0x04C11DB7 in reflected form 0xEDB88320, initial value 0xFFFFFFFF,
/// reflected input and output, final XOR with 0xFFFFFFFF. The check value of the ASCII string
/// "123456789" is 0xCBF43926.
/// </remarks>
public static class Crc32
{
    /// <summary>Reflected form of the CRC-32 polynomial 0x04C11DB7.</summary>
    private const uint ReflectedPolynomial = 0xEDB88320;

    /// <summary>
    /// Built once at type initialization and shared by all calls.
    /// </summary>
    private static readonly uint[] Table = CreateTable();

    /// <summary>Calculates the checksum of the given bytes.</summary>
    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // Starting from all ones means leading zero bytes still change the checksum.
        uint crc = 0xFFFFFFFF;

        foreach (byte value in data)
        {
            crc = (crc >> 8) ^ Table[(int)((crc ^ value) & 0xFF)];
        }

        // The final inversion makes an empty input give 0.
        return crc ^ 0xFFFFFFFF;
    }

    private static uint[] CreateTable()
    {
        uint[] table = new uint[256];

        for (int index = 0; index < table.Length; index++)
        {
            uint entry = (uint)index;

            for (int bit = 0; bit < 8; bit++)
            {
                // Same reflected right-shift step as CRC-16, with the 32-bit reflected polynomial.
                entry = (entry & 1) != 0 ? (entry >> 1) ^ ReflectedPolynomial : entry >> 1;
            }

            table[index] = entry;
        }

        return table;
    }
}
