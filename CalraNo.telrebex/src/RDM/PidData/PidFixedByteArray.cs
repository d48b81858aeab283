using System;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// A fixed-length PID data field consisting of raw bytes.
/// The length is specified in the constructor and is immutable.
/// </summary>
public sealed class PidFixedByteArray : PidDataElement
{
    readonly byte _length;

    /// <summary>
    /// Gets or sets the fixed-size byte value.
    /// The array length must match the fixed length passed to the constructor.
    /// </summary>
    public byte[] Value { get; set; }

    /// <inheritdoc />
    public override byte Length => this._length;

    /// <summary>
    /// Creates a new instance of <see cref="PidFixedByteArray"/>.
    /// </summary>
    /// <param name="name">The field name.</param>
    /// <param name="length">The fixed length in bytes.</param>
    public PidFixedByteArray(string name, byte length) : base(name)
    {
        this._length = length;
        this.Value = new byte[length];
    }

    /// <inheritdoc />
    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < this._length)
        {
            throw new ArgumentException($"Buffer too small for fixed byte array ({this._length}).");
        }

        // Only the first Length bytes are kept. Any bytes after them are left for the fields that
        // follow.
        this.Value = bytes[..this._length].ToArray();
    }

    /// <inheritdoc />
    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < this._length)
        {
            throw new ArgumentException($"Buffer too small for fixed byte array ({this._length}).");
        }

        // Clear the target area
        bytes.Slice(0, this._length).Clear();

        // Copy up to the fixed length
        this.Value.AsSpan()[..Math.Min(this.Value.Length, this._length)].CopyTo(bytes);
    }

    /// <inheritdoc />
    public override string ValueToString() => Convert.ToHexString(this.Value);

    /// <inheritdoc />
    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Expected format: hex bytes separated by optional spaces, dashes or colons
        // e.g. "12 34 56" or "123456"
        var hexString = value.Replace(" ", string.Empty).Replace("-", string.Empty).Replace(":", string.Empty);
        // Value is replaced before the length check, so a wrong-length input still changes Value
        // even though it then throws.
        this.Value = Convert.FromHexString(hexString);

        if (this.Value.Length != this._length)
        {
            throw new ArgumentException($"Expected exactly {this._length} bytes for '{this.Name}'.");
        }
    }

    /// <inheritdoc />
    public override string ToString() => this.Name + ": " + Convert.ToHexString(this.Value);
}
