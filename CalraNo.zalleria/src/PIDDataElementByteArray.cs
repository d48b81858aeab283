using System;

namespace CalraNo.zalleria
{
    /// <summary>
    /// This class represents a PID data element of type byte[].
    /// </summary>
    public class PIDDataElementByteArray : PIDDataElement
    {
        /// <summary>
        /// This constructor creates a new PID data element of type byte[] with the given name.
        /// </summary>
        /// <param name="name">The name of the PID data element.</param>
        public PIDDataElementByteArray(string name) : base(name) { }

        /// <summary>
        /// Gets or sets the value of the PID data element as a byte[].
        /// </summary>
        public byte[] Value { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Gets the length of the PID data element in bytes.
        /// </summary>
        public override byte Length => (byte)Value.Length;

        /// <summary>
        /// Takes the whole slice, so the length becomes whatever the caller passes in.
        /// </summary>
        public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
        {
            // Length is cast to byte, so a value longer than 255 bytes reports a wrapped length.
            Value = bytes.ToArray();
        }

        public override void WriteToBytes(Span<byte> bytes)
        {
            if (bytes.Length < Value.Length)
            {
                throw new ArgumentException("Byte array too small for byte array");
            }
            // Only Value.Length bytes are written; the rest of a larger span keeps its previous
            // content.
            Value.CopyTo(bytes);
        }

        public override string ValueToString() => Utils.ByteArrayToHexString(Value);

        public override void ValueFromString(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Expects colon-separated hex such as "0A:FF", the same form ValueToString produces;
            // empty parts from "::" are skipped.
            var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries);
            var result = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                try
                {
                    // Each part must fit in one byte, so "1FF" fails.
                    result[i] = Convert.ToByte(parts[i], 16);
                }
                catch (Exception ex)
                {
                    throw new FormatException($"Invalid byte value for '{Name}': '{parts[i]}'", ex);
                }
            }
            Value = result;
        }

        public override string ToString()
        {
            return $"{Name}: {Utils.ByteArrayToHexString(Value)}";
        }
    }
}
