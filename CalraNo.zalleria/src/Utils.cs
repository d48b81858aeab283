using System.Collections.Generic;
using System.Linq;

namespace CalraNo.zalleria
{
    /// <summary>
    /// This class provides utility methods for the CalraNo NFC .NET library.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Converts a byte array to a string representation in hexadecimal format.
        /// </summary>
        /// <param name="byteArray">The byte array.</param>
        /// <returns>The string representation of the byte array.</returns>
        public static string ByteArrayToHexString(IEnumerable<byte> byteArray)
        {
            // Each byte becomes two uppercase hex digits joined by colons, so { 10, 255 } gives
            // "0A:FF".
            return string.Join(':', byteArray.Select(b => b.ToString("X2")));
        }
    }
}
