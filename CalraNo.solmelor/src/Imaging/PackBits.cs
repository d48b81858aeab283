/*
 * Expands PackBits run-length data into a buffer of exactly expectedLength bytes. A control byte
 * from 0 to 127 copies the next control + 1 bytes literally, 128 is skipped, and 129 to 255 repeat
 * the following byte 257 - control times. Truncated runs, output beyond expectedLength and output
 * that falls short of it all raise IpTesterProtocolException.
 */
namespace CalraNo.solmelor.Imaging;

public static class PackBits
{
    /// <summary>
    /// Decodes PackBits run-length data. Control byte 128 is skipped.
    /// </summary>
    public static byte[] Decode(ReadOnlySpan<byte> data, int expectedLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(expectedLength);

        // The output size is fixed up front, and EnsureCapacity runs before each copy so that no
        // run can write past its end.
        var result = new byte[expectedLength];
        var written = 0;
        var read = 0;

        while (read < data.Length)
        {
            var control = data[read++];

            if (control <= 127)
            {
                var count = control + 1;
                if (read + count > data.Length)
                {
                    throw new IpTesterProtocolException("The PackBits literal run is incomplete.");
                }

                EnsureCapacity(written, count, expectedLength);
                data.Slice(read, count).CopyTo(result.AsSpan(written));
                written += count;
                read += count;
            }
            else if (control != 128)
            {
                if (read >= data.Length)
                {
                    throw new IpTesterProtocolException("The PackBits repeat run is missing its data byte.");
                }

                // For example, control 0xFE (254) gives 3 copies and 0x81 (129) gives 128.
                var count = 257 - control;
                EnsureCapacity(written, count, expectedLength);
                result.AsSpan(written, count).Fill(data[read]);
                written += count;
                read++;
            }
        }

        // Input that ends early would leave trailing zero bytes, so a short result is rejected
        // instead of returned.
        if (written != expectedLength)
        {
            throw new IpTesterProtocolException(
                $"The PackBits payload decoded to {written} bytes, but {expectedLength} bytes were expected.");
        }

        return result;
    }

    private static void EnsureCapacity(int written, int additional, int expectedLength)
    {
        if (written + additional > expectedLength)
        {
            throw new IpTesterProtocolException(
                $"The PackBits payload decodes to more than the expected {expectedLength} bytes.");
        }
    }
}
