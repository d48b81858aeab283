namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// Base class for RDM parameter data elements.
/// </summary>
public abstract class PidDataElement(string name)
{
    /// <summary>
    /// Gets the parameter name.
    /// </summary>
    public string Name { get; } = name;

    /// <summary>
    /// Gets the data length of this element.
    /// </summary>
    public abstract byte Length { get; }

    /// <summary>
    /// Whether this element consumes the remaining parameter data buffer.
    /// </summary>
    public virtual bool ConsumesRemainder => false;

    /// <summary>
    /// Reads the value from bytes.
    /// </summary>
    public abstract void ReadFromBytes(ReadOnlySpan<byte> bytes);

    /// <summary>
    /// Writes the value to bytes.
    /// </summary>
    public abstract void WriteToBytes(Span<byte> bytes);

    /// <summary>
    /// Converts the value to its string representation.
    /// </summary>
    public abstract string ValueToString();

    /// <summary>
    /// Parses a string representation and sets the value.
    /// </summary>
    public abstract void ValueFromString(string value);
}

/// <summary>
/// Byte type for RDM parameter data.
/// </summary>
public sealed class PidByte(string name) : PidDataElement(name)
{
    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public byte Value { get; set; }

    /// <summary>
    /// Byte has a fixed length of 1.
    /// </summary>
    public override byte Length => 1;

    /// <inheritdoc/>
    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 1)
        {
            throw new ArgumentException("Buffer too small for byte.");
        }

        Value = bytes[0];
    }

    /// <inheritdoc/>
    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < 1)
        {
            throw new ArgumentException("Buffer too small for byte.");
        }

        bytes[0] = Value;
    }

    /// <inheritdoc/>
    public override string ValueToString() => Value.ToString();

    /// <inheritdoc/>
    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // A "0x" prefix selects hex, e.g. "0x1F" gives 31; otherwise decimal. Values above 255
        // throw OverflowException, and bad text throws FormatException.
        Value = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToByte(value[2..], 16)
            : byte.Parse(value);
    }

    /// <inheritdoc/>
    public override string ToString() => $"{Name}: {Value}";
}
