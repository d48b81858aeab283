/*
 * Helpers for byte order and streams. They convert integers and IPv4 addresses to and from byte
 * arrays, read and write fixed-size and zero-terminated ASCII strings through NetworkReader and
 * NetworkWriter, and derive an identifier from a MAC address. Conversions built on BitConverter
 * follow host byte order.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Core.Ext;
using Core.Net.Misc;

namespace Core.Net.Ext;

public static class NetExt
{
    public static long MacToUid(Byte[] macAddress)
    {
        var str = String.Join(":", macAddress.Select(x => x.ToString("X2")));
        // Formats the MAC as uppercase hex pairs joined by colons, hashes that text with SHA-256,
        // reads the first four hash bytes as a uint and adds 2^32. The result always lies between
        // 2^32 and 2^33 - 1.
        return 0x100000000 + BitConverter.ToUInt32(SHA256.HashData(Encoding.ASCII.GetBytes(str)), 0);
    }

    public static uint ToBigEndian(this IPAddress ip)
    {
        return ip.ToInt();
    }
    
    public static UInt16 FromBigEndian(this byte[] a)
    {
        // Reverses the whole array before reading its first two bytes. A 2-byte [0x12,0x34] gives
        // 0x1234 on a little-endian host, while a longer array is read from its last two bytes.
        return BitConverter.ToUInt16(a.Reverse());
    }
    
    public static UInt32 IntFromBigEndian(this byte[] a)
    {
        // Same reversal, over four bytes, so only the last four bytes of a longer array are used.
        return BitConverter.ToUInt32(a.Reverse());
    }
    
    public static UInt16 FromLittleEndian(this byte[] a)
    {
        return BitConverter.ToUInt16(a);
    }
    
    public static UInt32 IntFromLittleEndian(this byte[] a)
    {
        return BitConverter.ToUInt32(a);
    }
    
    public static Byte[] ToLittleEndian(this UInt32 s)
    {
        return BitConverter.GetBytes(s);
    }

    public static Byte[] ToLittleEndian(this UInt16 s)
    {
        return BitConverter.GetBytes(s);
    }
    
    public static Byte[] ToBigEndian(this UInt16 s)
    {
        return BitConverter.GetBytes(s).Reverse();
    }

    public static Byte[] IntToBigEndian(this UInt32 s)
    {
        return BitConverter.GetBytes(s).Reverse();
    }
    
    public static Byte[] ShortToBigEndian(this UInt16 s)
    {
        return BitConverter.GetBytes(s).Reverse();
    }

    public static IPAddress IPFromBigEndian(this byte[] a)
    {
        // [192,168,0,1] becomes 0xC0A80001 on a little-endian host, which UIntExt.ToAddress then
        // parses from its decimal text.
        return a.IntFromBigEndian().ToAddress();
    }
    
    public static T[] Reverse<T>(this T[] a)
    {
        // Builds a new reversed copy and leaves the input unchanged.
        var r = new T[a.Length];
        for (var i = 0; i < r.Length; ++i)
            r[r.Length - 1 - i] = a[i];
        return r;
    }

    public static void WriteStringBuffer(this NetworkWriter bw, String str, int bufferSize)
    {   
        // A string longer than the buffer throws. Otherwise it is written as ASCII and padded with
        // zero chars to bufferSize: "abc" in 8 gives 3 bytes plus 5 zeros.
        BooleanExt.ThrowIfFalse(bufferSize >= str.Length, "Buffer size smaller than string size");
        
        bw.Write(Encoding.ASCII.GetBytes(str)); 
        bw.Write(Enumerable.Repeat('\0', bufferSize - str.Length).ToArray());
    }
    
    public static String ReadZeroTerminatedString(this NetworkReader br)
    {
        var b = new StringBuilder();

        while (true)
        {
            // Consumes the terminating zero. Each byte maps to the char with the same code, and
            // there is no length limit.
            var buffer = br.ReadByte();
            if (buffer == 0)
                break;
            b.Append((char)buffer);
        }
        
        return b.ToString();
    }
    
    public static String ReadStringBuffer(this NetworkReader br, int bufferSize)
    {
        // Always consumes bufferSize bytes, whatever the string length.
        var bytes = br.ReadBytes(bufferSize);

        int i = 0;
        // i stops one past the first zero, so "ab\0xy" decodes "ab\0", and the Trim leaves "ab".
        // With no zero, the whole buffer is decoded.
        while (i < bytes.Length)
            if (bytes[i++] == 0)
                break;
        
        return Encoding.ASCII.GetString(bytes, 0, i).Trim('\0');
    }

    public static ByteData ReadByteData(this NetworkReader br, int dataSize)
    {
        return new ByteData(br.ReadBytes(dataSize));
    }
}
