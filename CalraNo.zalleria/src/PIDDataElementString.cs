using System;
using System.Text;

namespace CalraNo.zalleria
{
    /// <summary>
    /// This class represents a PID data element of type String.
    /// </summary>
    public class PIDDataElementString : PIDDataElement
    {
        /// <summary>
        /// This constructor creates a new PID data element of type String with the given name.
        /// </summary>
        /// <param name="name">The name of the PID data element.</param>
        public PIDDataElementString(string name) : base(name) { }

        /// <summary>
        /// Gets or sets the value of the PID data element as a string.
        /// </summary>
        public string Value
        {
            get => _Value;
            set
            {
                _Value = value;
                _Length = (byte)(string.IsNullOrEmpty(value) ? 0 : Encoding.ASCII.GetByteCount(value));
            }
        }

        private string _Value = string.Empty;

        /// <summary>
        /// private field to store the length of the string.
        /// </summary>
        private byte _Length = 0;

        /// <summary>
        /// Gets the length of the PID data element in bytes.
        /// </summary>
        public override byte Length => _Length;

        /// <summary>
        /// Text ends at the first zero byte; without one the whole slice is taken.
        /// </summary>
        public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
        {
            var index = bytes.IndexOf((byte)0);
            if (index >= 0)
            {
                Value = Encoding.ASCII.GetString(bytes[..index]);
            }
            else
            {
                Value = Encoding.ASCII.GetString(bytes);
            }
            // Length follows the decoded text, so a zero terminator and any padding after it are
            // not counted.
            _Length = (byte)Value.Length;
        }

        public override void WriteToBytes(Span<byte> bytes)
        {
            // An empty value writes nothing and leaves the target bytes unchanged.
            if (string.IsNullOrEmpty(Value)) return;
            var byteCount = Encoding.ASCII.GetByteCount(Value);
            if (bytes.Length < byteCount)
            {
                throw new ArgumentException($"Byte array too small for string (required: {byteCount}, available: {bytes.Length})");
            }
            // No terminator is written; the value fills only its own byte count.
            Encoding.ASCII.GetBytes(Value.AsSpan(), bytes);
        }

        public override string ValueToString() => Value;

        public override void ValueFromString(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // The 255 limit keeps the byte count within the byte-sized Length.
            var byteCount = Encoding.ASCII.GetByteCount(value);
            if (byteCount > 255)
            {
                throw new ArgumentException($"String für '{Name}' ist zu lang (Len={byteCount}, max=255).");
            }
            Value = value;
            _Length = (byte)byteCount;
        }

        public override string ToString()
        {
            return $"{Name}: {Value}";
        }
    }
}
