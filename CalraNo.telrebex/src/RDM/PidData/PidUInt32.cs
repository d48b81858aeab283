using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// 32-bit unsigned integer type for RDM parameter data.
/// </summary>
public sealed class PidUInt32(string name) : PidDataElement(name)
{
    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public uint Value { get; set; }

    /// <summary>
    /// UInt32 has a fixed length of 4.
    /// </summary>
    public override byte Length => 4;

    /// <inheritdoc/>
    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 4)
        {
            throw new ArgumentException("Buffer too small for UInt32.");
        }

        Value = BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }

    /// <inheritdoc/>
    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < 4)
        {
            throw new ArgumentException("Buffer too small for UInt32.");
        }

        BinaryPrimitives.WriteUInt32BigEndian(bytes, Value);
    }

    /// <inheritdoc/>
    public override string ValueToString() => Value.ToString();

    /// <inheritdoc/>
    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // "0x" selects hex, e.g. "0x0001" gives 1; values above uint.MaxValue throw
        // OverflowException.
        Value = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt32(value[2..], 16)
            : uint.Parse(value);
    }

    /// <inheritdoc/>
    public override string ToString() => $"{Name}: {Value}";
}
