using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// A PID data field containing a list of fixed-length 16-byte ASCII strings.
///
/// Each string is exactly 16 bytes: null-padded with ASCII character set.
/// On read, null bytes are stripped from each element.
/// </summary>
public sealed class PidStringList16(string name) : PidDataElement(name)
{
    /// <summary>
    /// Size of each string element in bytes.
    /// </summary>
    const int ElementSize = 16;

    byte _length;

    /// <summary>
    /// Gets or sets the list of string values.
    /// Each string is truncated or null-padded to 16 bytes during serialization.
    /// </summary>
    public List<string> Values { get; set; } = [];

    /// <inheritdoc />
    public override byte Length => this._length;

    /// <inheritdoc />
    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        // Length is stored before the multiple-of-16 check, so a rejected buffer still changes
        // Length. The byte cast also wraps past 255.
        this._length = (byte)bytes.Length;

        if (bytes.Length % ElementSize != 0)
        {
            throw new ArgumentException("Buffer length is not a multiple of 16.");
        }

        this.Values.Clear();

        // A 48-byte buffer yields three strings, one from each 16-byte slot.
        for (var offset = 0; offset < bytes.Length; offset += ElementSize)
        {
            // Only trailing zeros are stripped, so a zero inside the slot stays in the string.
            var str = Encoding.ASCII.GetString(bytes.Slice(offset, ElementSize)).TrimEnd('\0');
            this.Values.Add(str);
        }
    }

    /// <inheritdoc />
    public override void WriteToBytes(Span<byte> bytes)
    {
        // An empty list writes no bytes.
        if (this.Values.Count == 0)
        {
            return;
        }

        var totalNeeded = this.Values.Count * ElementSize;

        if (bytes.Length < totalNeeded)
        {
            throw new ArgumentException("Buffer too small for string list.");
        }

        for (var i = 0; i < this.Values.Count; i++)
        {
            var slot = bytes.Slice(i * ElementSize, ElementSize);
            var str = this.Values[i];
            // The limit is in characters, which equals bytes only while every character is ASCII.
            var strLen = Math.Min(str.Length, ElementSize);

            Encoding.ASCII.GetBytes(str.AsSpan(0, strLen), slot);

            // Null-pad remainder of slot
            slot.Slice(strLen).Clear();
        }
    }

    /// <inheritdoc />
    public override string ValueToString() => string.Join(", ", this.Values);

    /// <inheritdoc />
    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Accepts comma-separated values; each trimmed of whitespace
        this.Values = [.. value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())];
        // Three values give Length 48. Seventeen or more values wrap the byte past 255.
        this._length = (byte)(this.Values.Count * ElementSize);
    }

    /// <inheritdoc />
    public override string ToString() => this.Name + ": " + this.ValueToString();
}
