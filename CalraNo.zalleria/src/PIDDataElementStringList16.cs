using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalraNo.zalleria
{
    /// <summary>
    /// This class represents a PID data element of type String List with fixed element size (16 bytes).
    /// </summary>
    public class PIDDataElementStringList16 : PIDDataElement
    {
        /// <summary>
        /// This constructor creates a new PID data element of type String List with the given name.
        /// </summary>
        /// <param name="name">The name of the PID data element.</param>
        public PIDDataElementStringList16(string name) : base(name) { }

        /// <summary>
        /// Gets or sets the values of the PID data element as a list of strings.
        /// </summary>
        public List<string> Values { get; set; } = new List<string>();

        /// <summary>
        /// Private constant field representing the size of each element in bytes.
        /// </summary>
        private const int _ElementSize = 16;

        /// <summary>
        /// private field to store the length of the string.
        /// </summary>
        private byte _Length = 0;

        /// <summary>
        /// Gets the length of the PID data element in bytes.
        /// </summary>
        public override byte Length => _Length;

        /// <summary>
        /// Length is recorded before validation, so it is set even when the check below throws.
        /// </summary>
        public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
        {
            _Length = (byte)bytes.Length;
            
            // Each entry takes exactly 16 bytes; 48 bytes give three strings.
            if (bytes.Length % _ElementSize != 0)
                throw new ArgumentException("Byte array length is not multiple of element size");
            
            Values.Clear();
            for (int i = 0; i < bytes.Length; i += _ElementSize)
            {
                var slice = bytes.Slice(i, _ElementSize);
                // Trailing zero padding is stripped, so a full 16-character entry keeps all its
                // characters.
                var str = Encoding.ASCII.GetString(slice).TrimEnd('\0');
                Values.Add(str);
            }
        }

        public override void WriteToBytes(Span<byte> bytes)
        {
            // An empty list writes nothing.
            if (!Values.Any()) return;
            
            var requiredLength = Values.Count * _ElementSize;
            if (bytes.Length < requiredLength)
                throw new ArgumentException($"Byte array too small for string (required: {requiredLength}, available: {bytes.Length})");
            
            for (int i = 0; i < Values.Count; i++)
            {
                var str = Values[i];
                var slice = bytes.Slice(i * _ElementSize, _ElementSize);
                // Longer strings are cut to 16 characters; the rest of each slot is zero-padded.
                var byteCount = Math.Min(str.Length, _ElementSize);
                Encoding.ASCII.GetBytes(str.AsSpan(0, byteCount), slice.Slice(0, byteCount));
                for (int j = byteCount; j < _ElementSize; j++)
                    slice[j] = 0;
            }
        }

        public override string ValueToString() => string.Join(", ", Values);

        public override void ValueFromString(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Entries are split on commas, so a comma can't appear inside a version string.
            var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries);
            Values = parts.Select(s => s.Trim()).ToList();
            // Length is derived from the entry count: three entries give 48.
            _Length = (byte)(Values.Count * _ElementSize);
        }

        public override string ToString()
        {
            return $"{Name}: {ValueToString()}";
        }
    }
}
