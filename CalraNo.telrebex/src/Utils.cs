/*
 * Formats bytes as uppercase two-digit hex joined by colons, e.g. 0A:FF.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalraNo.telrebex;

public static class Utils
{
    public static string ByteArrayToHexString(IEnumerable<byte> byteArray)
        => string.Join(':', byteArray.Select(b => b.ToString("X2")));
}
