using System.Buffers.Binary;
using System.Text;

namespace CalraNo.solmelor.Protocol;

/// <summary>
/// Writes payload fields in order into a buffer, big-endian like the frame header.
/// </summary>
public ref struct PayloadWriter
{
    private readonly Span<byte> _buffer;
    private int _position;

    public PayloadWriter(Span<byte> buffer)
    {
        _buffer = buffer;
        _position = 0;
    }

    public void WriteByte(byte value) => Take(1)[0] = value;

    public void WriteUInt16(ushort value) => BinaryPrimitives.WriteUInt16BigEndian(Take(2), value);

    public void WriteUInt32(uint value) => BinaryPrimitives.WriteUInt32BigEndian(Take(4), value);

    public void WriteSingle(float value) => BinaryPrimitives.WriteSingleBigEndian(Take(4), value);

    public void WriteBytes(ReadOnlySpan<byte> value) => value.CopyTo(Take(value.Length));

    /// <summary>Writes text into a fixed-length ASCII field, truncated or padded with NUL bytes; null gives an empty field.</summary>
    public void WriteAsciiField(string? value, int length)
    {
        Span<byte> field = Take(length);
        field.Clear();
        if (!string.IsNullOrEmpty(value))
        {
            Encoding.ASCII.GetBytes(value.AsSpan(0, Math.Min(value.Length, length)), field);
        }
    }

    private Span<byte> Take(int count)
    {
        Span<byte> span = _buffer.Slice(_position, count);
        _position += count;
        return span;
    }
}
