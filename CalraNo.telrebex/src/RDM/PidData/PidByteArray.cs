/*
 * Holds a variable-length run of raw bytes. It reads the whole span it is given, because
 * ConsumesRemainder is true, and it writes the array to the start of the target. Its text form is
 * hex pairs separated by colons.
 */
using System;
using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM.PidData;

public sealed class PidByteArray(string name) : PidDataElement(name)
{
    public byte[] Value { get; set; } = [];
    public override byte Length => (byte)Value.Length;

    public override bool ConsumesRemainder => true;

    public override void ReadFromBytes(ReadOnlySpan<byte> bytes) => this.Value = bytes.ToArray();

    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < this.Value.Length)
        {
            throw new ArgumentException("Buffer too small for byte array.");
        }

        this.Value.CopyTo(bytes);
    }

    /// <summary>
    /// BitConverter gives text such as "0A-1B", which becomes "0A:1B", the same form that
    /// ValueFromString parses back.
    /// </summary>
    public override string ValueToString() => BitConverter.ToString(this.Value).Replace('-', ':');

    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Expected format: "AA:BB:CC"
        var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries);

        this.Value = new byte[parts.Length];

        for (var i = 0; i < parts.Length; i++)
        {
            // Each part is parsed as base 16, so "0A:ff" gives { 0x0A, 0xFF }. A part that is not
            // hex or is above FF throws. Empty input gives an empty array.
            this.Value[i] = Convert.ToByte(parts[i], 16);
        }
    }

    public override string ToString() => this.Name + ": " + Convert.ToHexString(this.Value);
}
