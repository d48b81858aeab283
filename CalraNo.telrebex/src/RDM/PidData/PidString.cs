using System;
using System.Text;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// A PID data field containing an ASCII string.
/// On read, terminates at the first null byte, or consumes the entire buffer.
/// RDM strings are technically null-terminated so both cases are supported.
/// </summary>
public sealed class PidString(string name) : PidDataElement(name)
{
    byte _length;

    string _value = string.Empty;

    /// <summary>
    /// Gets or sets the string value. Set this to a non-empty string to serialize it.
    /// </summary>
    public string Value
    {
        get => this._value;
        set
        {
            this._value = value;
            this._length = (byte)(string.IsNullOrEmpty(value) ? 0 : Encoding.ASCII.GetByteCount(value));
        }
    }

    /// <inheritdoc />
    public override byte Length => this._length;

    /// <inheritdoc />
    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        // A missing terminator means the whole buffer is text, so a string without a trailing zero
        // byte still reads.
        var nullIndex = bytes.IndexOf((byte)0);
        this.Value = nullIndex >= 0
            ? Encoding.ASCII.GetString(bytes[..nullIndex])
            : Encoding.ASCII.GetString(bytes);

        // The length counts only the characters before the terminator, not the zero byte or
        // anything after it.
        this._length = (byte)this.Value.Length;
    }

    /// <inheritdoc />
    public override void WriteToBytes(Span<byte> bytes)
    {
        // An empty string writes nothing and produces no terminator byte.
        if (string.IsNullOrEmpty(this.Value))
        {
            return;
        }

        var needed = Encoding.ASCII.GetByteCount(this.Value);

        // Only the character bytes are written, with no trailing zero, which matches Length as set
        // by ValueFromString.
        if (bytes.Length < needed)
        {
            throw new ArgumentException("Buffer too small for string.");
        }

        Encoding.ASCII.GetBytes(this.Value.AsSpan(), bytes);
    }

    /// <inheritdoc />
    public override string ValueToString() => this.Value;

    /// <inheritdoc />
    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var byteCount = Encoding.ASCII.GetByteCount(value);

        // 255 is the limit because Length is a single byte.
        if (byteCount > 255)
        {
            throw new ArgumentException($"String for '{this.Name}' is too long ({byteCount} bytes, max 255).");
        }

        this.Value = value;
        this._length = (byte)byteCount;
    }

    /// <inheritdoc />
    public override string ToString() => this.Name + ": " + this.Value;
}
