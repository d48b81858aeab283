/*
 * Holds a one-bit image as packed rows of Stride bytes each and checks the buffer length against
 * width and height when it is constructed. FromEncoded treats input of exactly the packed size as
 * raw pixels and passes any other length to PackBits.Decode. GetPixel reads single bits, and
 * ToAsciiArt samples the image through it. ToPbm and ToBmp turn the same buffer into whole files
 * in memory, which the Save methods then write to disk.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace CalraNo.solmelor.Imaging;

/// <summary>
/// One-bit monochrome screenshot with row-major, MSB-first, top-left pixels.
/// </summary>
public sealed class MonochromeBitmap
{
    /// <summary>
    /// A one bit is white. The array handed to the constructor is stored as is, and Pixels exposes
    /// that same array.
    /// </summary>
    private readonly byte[] _pixels;

    public MonochromeBitmap(int width, int height, byte[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(pixels);

        // For the 320x240 screen the stride is 40 bytes, so 9600 bytes are required.
        var expectedLength = GetBufferLength(width, height);
        if (pixels.Length != expectedLength)
        {
            throw new ArgumentException(
                $"The pixel buffer must contain {expectedLength} bytes for {width}x{height}, " +
                $"but {pixels.Length} bytes were supplied.",
                nameof(pixels));
        }

        Width = width;
        Height = height;
        _pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride => GetStride(Width);
    public ReadOnlyMemory<byte> Pixels => _pixels;

    /// <summary>
    /// Rounds up so that a partial byte holds the trailing pixels. A width of 10 gives 17 / 8 = 2
    /// bytes, and the low six bits of the second byte are padding.
    /// </summary>
    public static int GetStride(int width) => (width + 7) / 8;
    public static int GetBufferLength(int width, int height) => GetStride(width) * height;

    public static MonochromeBitmap FromEncoded(int width, int height, ReadOnlySpan<byte> encoded)
    {
        var expectedLength = GetBufferLength(width, height);

        // Input whose length equals the unpacked size is copied unchanged. Any other length is
        // decoded, and the decoder throws unless it produces exactly expectedLength bytes.
        var pixels = encoded.Length == expectedLength
            ? encoded.ToArray()
            : PackBits.Decode(encoded, expectedLength);

        return new MonochromeBitmap(width, height, pixels);
    }

    public bool GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);

        // The first pixel of a byte is its most significant bit. With stride 40, pixel (13, 2) is
        // in byte 80 + 1 = 81 under mask 0x80 >> 5 = 0x04.
        var value = _pixels[(y * Stride) + (x / 8)];
        return (value & (0x80 >> (x % 8))) != 0;
    }

    /// <summary>
    /// Exports a binary PBM. One bits are white in this protocol and PBM's
    /// bitmap convention is the inverse, so exported bits are inverted.
    /// </summary>
    public byte[] ToPbm()
    {
        // P4 rows are padded to whole bytes, as Stride is, so the packed rows can follow the
        // header directly with only their bits inverted.
        var header = Encoding.ASCII.GetBytes(string.Create(
            CultureInfo.InvariantCulture,
            $"P4\n{Width} {Height}\n"));

        var result = new byte[header.Length + _pixels.Length];
        header.CopyTo(result, 0);

        for (var i = 0; i < _pixels.Length; i++)
        {
            result[header.Length + i] = (byte)~_pixels[i];
        }

        return result;
    }

    public byte[] ToBmp()
    {
        // A 14-byte file header, a 40-byte info header and two 4-byte palette entries come before
        // the pixel data.
        const int dataOffset = 14 + 40 + 8;
        // BMP rows are padded to multiples of 4 bytes. A width of 320 gives 10 * 4 = 40, equal to
        // Stride. A width of 10 gives 4 bytes against a Stride of 2, and the extra bytes stay
        // zero.
        var rowStride = ((Width + 31) / 32) * 4;
        var pixelArraySize = rowStride * Height;
        var fileSize = dataOffset + pixelArraySize;

        var result = new byte[fileSize];
        var span = result.AsSpan();

        "BM"u8.CopyTo(span[..2]);
        BinaryPrimitives.WriteInt32LittleEndian(span[2..], fileSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[10..], dataOffset);

        // Info header fields: its size, width, a positive height (bottom-up rows), one plane, one
        // bit per pixel, the image size and two palette colours. Fields left at zero, such as
        // compression and resolution, come from the zeroed array.
        BinaryPrimitives.WriteInt32LittleEndian(span[14..], 40);
        BinaryPrimitives.WriteInt32LittleEndian(span[18..], Width);
        BinaryPrimitives.WriteInt32LittleEndian(span[22..], Height);
        BinaryPrimitives.WriteInt16LittleEndian(span[26..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[28..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(span[34..], pixelArraySize);
        BinaryPrimitives.WriteInt32LittleEndian(span[46..], 2);
        BinaryPrimitives.WriteInt32LittleEndian(span[50..], 2);

        // Black, white color table. A one bit is the white pixel.
        span[58] = 0xFF;
        // Palette entry 0, at offset 54, stays all zero, which is black. Entry 1 at offset 58 gets
        // 0xFF for blue, green and red, and its reserved byte stays zero.
        span[59] = 0xFF;
        span[60] = 0xFF;

        for (var y = 0; y < Height; y++)
        {
            var sourceOffset = y * Stride;
            // Because the height is positive the rows are stored bottom-up, so source row y goes
            // to file row Height - 1 - y.
            var destinationOffset = dataOffset + ((Height - 1 - y) * rowStride);
            _pixels.AsSpan(sourceOffset, Stride).CopyTo(span[destinationOffset..]);
        }

        return result;
    }

    public Task SavePbmAsync(string path, CancellationToken cancellationToken = default) =>
        File.WriteAllBytesAsync(path, ToPbm(), cancellationToken);

    public Task SaveBmpAsync(string path, CancellationToken cancellationToken = default) =>
        File.WriteAllBytesAsync(path, ToBmp(), cancellationToken);

    public string ToAsciiArt(
        char whitePixel = '.',
        char blackPixel = '#',
        int columnStep = 2,
        int rowStep = 4)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(columnStep);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rowStep);

        var result = new StringBuilder();
        // Samples every rowStep-th row and every columnStep-th column, starting at zero. With the
        // defaults the 320x240 screen becomes 60 lines of 160 characters, each ending in '\n'.
        for (var y = 0; y < Height; y += rowStep)
        {
            for (var x = 0; x < Width; x += columnStep)
            {
                result.Append(GetPixel(x, y) ? whitePixel : blackPixel);
            }

            result.Append('\n');
        }

        return result.ToString();
    }
}
