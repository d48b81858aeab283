using System;
using System.Buffers.Binary;

namespace CalraNo.zalleria
{
    /// <summary>
    /// This class represents a PID data element of type Int (4 bytes).
    /// </summary>
    public class PIDDataElementInt : PIDDataElement
    {
        /// <summary>
        /// This constructor creates a new PID data element of type Int with the given name.
        /// </summary>
        /// <param name="name">The name of the PID data element.</param>
        public PIDDataElementInt(string name) : base(name) { }

        /// <summary>
        /// Gets or sets the value of the PID data element as an uint.
        /// </summary>
        public uint Value { get; set; }

        /// <summary>
        /// Gets the length of the PID data element in bytes (fixed 4 bytes).
        /// </summary>
        public override byte Length => 4;

        /// <summary>
        /// Reads the first 4 bytes only; any bytes after them are ignored, so a longer slice is
        /// accepted.
        /// </summary>
        public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length < 4)
            {
                throw new ArgumentException("Byte array too small for int");
            }
            // Big-endian: bytes 00 00 01 2C give 300.
            Value = BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        public override void WriteToBytes(Span<byte> bytes)
        {
            if (bytes.Length < 4)
            {
                throw new ArgumentException("Byte array too small for int");
            }
            // Writes the first 4 bytes of the span in big-endian order; bytes beyond them are left
            // untouched.
            BinaryPrimitives.WriteUInt32BigEndian(bytes, Value);
        }

        public override string ValueToString() => Value.ToString();

        public override void ValueFromString(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            try
            {
                if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    // A "0x" prefix selects hex, so "0x1F" gives 31; anything else is parsed as
                    // decimal.
                    Value = Convert.ToUInt32(value[2..], 16);
                }
                else
                {
                    Value = uint.Parse(value);
                }
            }
            catch (Exception ex)
            {
                // Overflow, empty input and bad digits all surface as FormatException, with the
                // original exception kept as inner exception.
                throw new FormatException($"Ungültiger UInt32-Wert für '{Name}': '{value}'", ex);
            }
        }

        public override string ToString()
        {
            return $"{Name}: {Value}";
        }
    }
}
