/*
 * Holds a six-byte RDM UID. Reading parses the first six bytes with RdmUid.Parse and ignores any
 * bytes after them. The text form is two hex parts, the manufacturer and the device, separated by
 * a colon.
 */
using System;

namespace CalraNo.telrebex.RDM.PidData;

public sealed class PidUid(string name) : PidDataElement(name)
{
    public RdmUid Value { get; set; } = new(0, 0u);
    public override byte Length => 6;

    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < Length)
        {
            throw new ArgumentException("Buffer too small for UID.");
        }

        this.Value = RdmUid.Parse(bytes[..Length]);
    }

    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < Length)
        {
            throw new ArgumentException("Buffer too small for UID.");
        }

        this.Value.WriteTo(bytes);
    }

    public override string ValueToString() => this.Value.ToString();

    public override void ValueFromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Parts are trimmed, so " 0A1B : 00000042 " gives manufacturer 0x0A1B and device 0x42.
        var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length != 2)
        {
            throw new ArgumentException($"UID for '{this.Name}' must be in the form MMMM:DDDDDDDD.");
        }

        // Parsing is base 16. A part that is not hex throws, and so does a value too large for its
        // type, such as "10000" for the 16-bit manufacturer part.
        this.Value = new(
            Convert.ToUInt16(parts[0], 16),
            Convert.ToUInt32(parts[1], 16)
        );
    }

    public override string ToString() => $"{this.Name}: {this.Value}";
}
