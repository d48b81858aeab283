using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// 16-bit unsigned integer type for RDM parameter data.
/// </summary>
public sealed class PidUInt16(string name) : PidDataElement(name)
{
    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public ushort Value { get; set; }

    /// <summary>
    /// UInt16 has a fixed length of 2.
    /// </summary>
    public override byte Length => 2;

    /// <inheritdoc/>
    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 2)
        {
            throw new ArgumentException("Buffer too small for UInt16.");
        }

        Value = BinaryPrimitives.ReadUInt16BigEndian(bytes);
    }

    /// <inheritdoc/>
    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < 2)
        {
            throw new ArgumentException("Buffer too small for UInt16.");
        }

        BinaryPrimitives.WriteUInt16BigEndian(bytes, Value);
    }

    /// <inheritdoc/>
    public override string ValueToString() => Value.ToString();

    /// <inheritdoc/>
    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // "0x" selects hex, e.g. "0xFFFF" gives 65535; values above 65535 throw OverflowException.
        Value = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt16(value[2..], 16)
            : ushort.Parse(value);
    }

    /// <inheritdoc/>
    public override string ToString() => $"{Name}: {Value}";
}
