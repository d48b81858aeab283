/*
 * Defines named PID fields that move a value between a byte span and text. The subclasses hold
 * either one byte or an unsigned 16-bit big-endian value and report their size through Length.
 * Both reject spans that are too short. Text input accepts decimal or a hex form prefixed with 0x,
 * and any parse failure is rethrown as FormatException carrying the field name.
 */
using System.Buffers.Binary;

namespace CalraNo.zalleria;

public abstract class PIDDataElement
{
    public string Name { get; private set; }

    public PIDDataElement(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Never assigned in this base, so it reads 0 unless a subclass overrides it. The byte and
    /// short fields return 1 and 2.
    /// </summary>
    public virtual byte Length { get; }

    public abstract void ReadFromBytes(ReadOnlySpan<byte> bytes);
    public abstract void WriteToBytes(Span<byte> bytes);
    public abstract string ValueToString();
    public abstract void ValueFromString(string value);
}

public class PIDDataElementByte : PIDDataElement
{
    public PIDDataElementByte(string name) : base(name) { }

    public override byte Length => 1;

    public byte Value { get; set; }

    /// <summary>
    /// Reads only the first byte; a longer span is allowed and its remaining bytes are ignored.
    /// </summary>
    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 1)
        {
            throw new ArgumentException("Byte array too small");
        }
        Value = bytes[0]; 
    }

    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < 1)
        {
            throw new ArgumentException("Byte array too small");
        }
        bytes[0] = Value; 
    }

    public override string ValueToString()
    {
        return Value.ToString();
    }

    public override void ValueFromString(string value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));

        try
        {
            // The prefix check ignores case, so "0x1F" and "0X1F" both parse as hex to 31, while
            // "31" parses as decimal. Out-of-range input such as "300" fails and is rewrapped
            // below.
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
             {
                Value = Convert.ToByte(value.Substring(2), 16);
            }
            else
            {
                Value = byte.Parse(value);
            }
        }
        catch (Exception ex)
        {
            throw new FormatException($"Ungültiger Byte-Wert für '{Name}': '{value}'", ex);
        }
    }
    public override string ToString()
    {
        return $"{Name}: {Value}";
    }
}

public class PIDDataElementShort : PIDDataElement
{
    public PIDDataElementShort(string name) : base(name) { }

    public ushort Value { get; set; }

    public override byte Length => 2;

    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 2)
        {
            throw new ArgumentException("Byte array too small for short");
        }
        // Reads the first two bytes big-endian, so 0x01 0x02 gives 258. Any further bytes are
        // ignored.
        Value = BinaryPrimitives.ReadUInt16BigEndian(bytes);
    }

    public override void WriteToBytes(Span<byte> bytes)
    {
        if (bytes.Length < 2)
        {
            throw new ArgumentException("Byte array too small for short");
        }
        BinaryPrimitives.WriteUInt16BigEndian(bytes, Value);
    }

    public override string ValueToString()
    {
        return Value.ToString();
    }

    public override void ValueFromString(string value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));

        try
        {
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
             {
                Value = Convert.ToUInt16(value.Substring(2), 16);
            }
            else
            {
                // Decimal input must fit 0 to 65535. For example, "65536" throws and becomes a
                // FormatException with the field name.
                Value = ushort.Parse(value);
            }
        }
        catch (Exception ex)
        {
            throw new FormatException($"Ungültiger UInt16-Wert für '{Name}': '{value}'", ex);
        }
    }
    public override string ToString()
    {
        return $"{Name}: {Value}";
    }
}
