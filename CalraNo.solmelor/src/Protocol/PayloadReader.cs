using System.Buffers.Binary;
using System.Text;

namespace CalraNo.solmelor.Protocol;

/// <summary>
/// Reads payload fields in order, big-endian like the frame header. Reading past the end throws
/// <see cref="ArgumentOutOfRangeException"/>.
/// </summary>
public ref struct PayloadReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _position;

    public PayloadReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _position = 0;
    }

    /// <summary>Bytes not read yet.</summary>
    public readonly int Remaining => _data.Length - _position;

    public byte ReadByte() => Take(1)[0];

    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));

    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));

    public float ReadSingle() => BinaryPrimitives.ReadSingleBigEndian(Take(4));

    public byte[] ReadBytes(int count) => Take(count).ToArray();

    /// <summary>Reads a fixed-length ASCII field; the text ends at the first NUL byte.</summary>
    public string ReadAsciiField(int length)
    {
        ReadOnlySpan<byte> field = Take(length);
        int end = field.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? field : field[..end]);
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        ReadOnlySpan<byte> span = _data.Slice(_position, count);
        _position += count;
        return span;
    }
}
