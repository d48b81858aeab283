using System;
using System.Text;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// A PID data field containing an ASCII string with a fixed byte length.
/// <para>
/// On serialization, the string is truncated or null-padded to exactly
/// the fixed length specified in the constructor.
/// </para>
/// <para>
/// On deserialization, the field reads exactly the fixed number of bytes,
/// stripping trailing null bytes and ASCII spaces.
/// </para>
/// <para>
/// This is distinct from <see cref="PidString"/> which terminates at the
/// first null byte rather than using a fixed length.
/// </para>
/// </summary>
public sealed class PidFixedString : PidDataElement
{
    /// <summary>
    /// Every read and write uses exactly this many bytes, whatever the string's length.
    /// </summary>
    readonly byte _length;

    /// <summary>
    /// Gets or sets the string value.
    /// Truncated or null-padded to <see cref="Length"/> bytes during serialization.
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <inheritdoc />
    public override byte Length => this._length;

    /// <summary>
    /// Creates a new instance of <see cref="PidFixedString"/>.
    /// </summary>
    /// <param name="name">The field name.</param>
    /// <param name="length">The fixed byte length.</param>
    public PidFixedString(string name, byte length) : base(name) => this._length = length;

    /// <inheritdoc />
    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < this._length)
        {
            throw new ArgumentException($"Buffer too small for fixed string ({this._length}).");
        }

        // Trailing spaces are trimmed as well as zeros, so a value that really ends in spaces does
        // not round-trip.
        this.Value = Encoding.ASCII.GetString(bytes[..this._length]).TrimEnd('\0', ' ');
    }

    /// <inheritdoc />
    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < this._length)
        {
            throw new ArgumentException($"Buffer too small for fixed string ({this._length}).");
        }

        // Zeroing the whole slot first gives the null padding, and also leaves an empty Value as
        // all zeros.
        bytes.Slice(0, this._length).Clear();

        if (string.IsNullOrEmpty(this.Value))
        {
            return;
        }

        var byteCount = Encoding.ASCII.GetByteCount(this.Value);
        // A longer Value is cut to the fixed length, so "ABCDEFGH" in a 4-byte field writes
        // "ABCD".
        var writeCount = Math.Min(byteCount, this._length);

        // The character count is limited to writeCount too, so GetBytes never gets more characters
        // than the target slice can hold.
        Encoding.ASCII.GetBytes(this.Value.AsSpan(0, Math.Min(this.Value.Length, writeCount)), bytes[..writeCount]);
    }

    /// <inheritdoc />
    public override string ValueToString() => this.Value;

    /// <inheritdoc />
    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var byteCount = Encoding.ASCII.GetByteCount(value);

        // Too-long input is refused here, even though WriteToBytes would truncate it silently.
        if (byteCount > this._length)
        {
            throw new ArgumentException($"String for '{this.Name}' is too long ({this._length} bytes max).");
        }

        this.Value = value;
    }

    /// <inheritdoc />
    public override string ToString() => this.Name + ": " + this.Value;
}
