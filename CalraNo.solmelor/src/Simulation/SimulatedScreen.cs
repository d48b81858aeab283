/*
 * Draws a fixed 1-bit picture into a row-packed buffer and compresses it with PackBits. The
 * picture has a black header bar, the pressure value in a scaled-up 3×5 digit font, a frame with a
 * bar filled by fraction, and a footer line. A set bit is white and a cleared bit is black, with
 * the leftmost pixel in the most significant bit. The local helpers clip every pixel to the
 * screen, so shapes may reach past its edges.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using CalraNo.solmelor.Protocol;

namespace CalraNo.solmelor.Simulation;

/// <summary>Renders the 320×240 monochrome picture of the pressure test screen as an encoded image.</summary>
internal static class SimulatedScreen
{
    /// <summary>Pixel size of one glyph cell.</summary>
    private const int GlyphScale = 8;

    private static readonly Dictionary<char, int[]> _glyphs = new()
    {
        ['0'] = [0b111, 0b101, 0b101, 0b101, 0b111],
        ['1'] = [0b010, 0b110, 0b010, 0b010, 0b111],
        ['2'] = [0b111, 0b001, 0b111, 0b100, 0b111],
        ['3'] = [0b111, 0b001, 0b111, 0b001, 0b111],
        ['4'] = [0b101, 0b101, 0b111, 0b001, 0b001],
        ['5'] = [0b111, 0b100, 0b111, 0b001, 0b111],
        ['6'] = [0b111, 0b100, 0b111, 0b101, 0b111],
        ['7'] = [0b111, 0b001, 0b001, 0b001, 0b001],
        ['8'] = [0b111, 0b101, 0b111, 0b101, 0b111],
        ['9'] = [0b111, 0b101, 0b111, 0b001, 0b111],
        ['-'] = [0b000, 0b000, 0b111, 0b000, 0b000],
        ['.'] = [0b000, 0b000, 0b000, 0b000, 0b010],
    };

    /// <summary>Encoded image of the pressure test screen with the gauge showing <paramref name="pressureMillibar"/>.</summary>
    /// <param name="fraction">Filled share of the reading bar, clamped to 0..1.</param>
    /// <returns>PackBits-encoded 320×240 1-bit image.</returns>
    public static byte[] RenderEncoded(double pressureMillibar, double fraction)
    {
        const int width = ProtocolConstants.ScreenWidth;
        const int height = ProtocolConstants.ScreenHeight;
        // Rows are rounded up to whole bytes, so a width of 320 gives 40 bytes per row.
        int stride = (width + 7) / 8;
        byte[] pixels = new byte[stride * height];

        void SetBlack(int x, int y)
        {
            if (x < 0 || x >= width || y < 0 || y >= height)
            {
                return;
            }

            pixels[y * stride + x / 8] &= (byte)~(0x80 >> (x % 8));
        }

        void FillRect(int left, int top, int rectWidth, int rectHeight)
        {
            for (int y = top; y < top + rectHeight; y++)
            {
                for (int x = left; x < left + rectWidth; x++)
                {
                    SetBlack(x, y);
                }
            }
        }

        // White background with a black header bar.
        Array.Fill(pixels, (byte)0xFF);
        FillRect(0, 0, width, 24);

        // The invariant culture keeps '.' as the decimal separator, which matches the glyph table.
        string digits = pressureMillibar.ToString("0.0", CultureInfo.InvariantCulture);
        // Each character takes three glyph columns plus one gap column, and the last gap is
        // dropped. For example, "-12.3" is 5 × 32 − 8 = 152 pixels wide and starts at x = (320 −
        // 152) / 2 = 84.
        int textWidth = digits.Length * 4 * GlyphScale - GlyphScale;
        int cursor = (width - textWidth) / 2;
        int top = 70;

        foreach (char character in digits)
        {
            if (_glyphs.TryGetValue(character, out int[]? rows))
            {
                for (int row = 0; row < rows.Length; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        if ((rows[row] & (0x4 >> column)) != 0)
                        {
                            FillRect(cursor + column * GlyphScale, top + row * GlyphScale, GlyphScale, GlyphScale);
                        }
                    }
                }
            }

            // Characters without a glyph still advance the cursor and leave a blank cell.
            cursor += 4 * GlyphScale;
        }

        // Frame around the reading bar.
        FillRect(20, 150, 280, 2);
        FillRect(20, 178, 280, 2);
        // The frame's inner edges lie at x 22 and 297. This leaves a 2-pixel white margin around
        // the fill, which starts at x 24 and is at most 272 pixels wide; a fraction of 0.5 fills
        // 136.
        FillRect(20, 150, 2, 30);
        FillRect(298, 150, 2, 30);

        // Filled reading bar, scaled from the fraction.
        FillRect(24, 154, (int)(Math.Clamp(fraction, 0, 1) * 272), 22);

        // Footer line.
        FillRect(0, 218, width, 2);

        return EncodePackBits(pixels);
    }

    private static byte[] EncodePackBits(byte[] data)
    {
        List<byte> output = new(data.Length / 4);
        int position = 0;

        while (position < data.Length)
        {
            int run = 1;
            while (position + run < data.Length && run < 128 && data[position + run] == data[position])
            {
                run++;
            }

            if (run >= 2)
            {
                // A run of r equal bytes is written as the header 257 − r, which reads as the
                // signed count 1 − r. So r = 2 gives 0xFF and r = 128 gives 0x81.
                output.Add((byte)(257 - run));
                output.Add(data[position]);
                position += run;
            }
            else
            {
                int end = position + 1;
                // A literal grows until an adjacent equal pair begins, it reaches 128 bytes, or
                // the data ends, so that the pair can become a run. For example, A B C C yields
                // header 1 with A B, then 0xFF with C.
                while (end < data.Length && end - position < 128 && (end + 1 >= data.Length || data[end] != data[end + 1]))
                {
                    end++;
                }

                output.Add((byte)(end - position - 1));
                output.AddRange(data.AsSpan(position, end - position).ToArray());
                position = end;
            }
        }

        return output.ToArray();
    }
}
