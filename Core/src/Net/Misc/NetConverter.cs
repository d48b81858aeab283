/*
 * Big-endian conversions through BinaryPrimitives, which give the same bytes on any host. Also
 * builds IPv4 addresses from a uint, netmasks from CIDR prefix lengths, and an identifier from a
 * MAC address.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Core.Net.Misc;

public static class NetConverter
{
    /// <summary>
    /// The result is always at least 0x100000000, so it never collides with a value that fits in 32
    /// bits. The value is the same in every run and on every machine.
    /// </summary>
    public static long MacToUid(Byte[] macAddress)
    {
        var str = String.Join(":", macAddress.Select(x => x.ToString("X2")));
        // Same computation as NetExt.MacToUid, so both give the same identifier for a given MAC.
        return 0x100000000 + BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(str)), 0);
    }
    
    public static IPAddress UInt32ToIPAddress(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        // 0xC0A80001 is written as bytes C0 A8 00 01 and gives 192.168.0.1.
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return new IPAddress(bytes);
    }
    
    public static UInt16 ToUShort(Byte[] b)
    {
        // Reads the first two bytes. Extra bytes are ignored, and a shorter array throws.
        return BinaryPrimitives.ReadUInt16BigEndian(b);
    }
    
    public static Int16 ToShort(Byte[] b)
    {
        return BinaryPrimitives.ReadInt16BigEndian(b);
    }
    
    public static UInt32 ToUInt(Byte[] b)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(b);
    }
    
    public static Int32 ToInt(Byte[] b)
    {
        return BinaryPrimitives.ReadInt32BigEndian(b);
    }
    
    public static Byte[] ToBytes(UInt16 v)
    {
        return CreateBuffer(2, b => BinaryPrimitives.WriteUInt16BigEndian(b, v));
    }
    
    public static Byte[] ToBytes(Int16 v)
    {
        return CreateBuffer(2, b => BinaryPrimitives.WriteInt16BigEndian(b, v));
    }
    
    public static Byte[] ToBytes(UInt32 v)
    {
        return CreateBuffer(4, b => BinaryPrimitives.WriteUInt32BigEndian(b, v));
    }
    
    public static Byte[] ToBytes(Int32 v)
    {
        return CreateBuffer(4, b => BinaryPrimitives.WriteInt32BigEndian(b, v));
    }

    /// <summary>
    /// Allocates the array and lets the callback fill it through the implicit array-to-span
    /// conversion.
    /// </summary>
    private static Byte[] CreateBuffer(int size, Action<Span<Byte>> action)
    {
        var buffer = new Byte[size];
        action(buffer);
        return buffer;
    }
    
    public static IPAddress CidrToNetmask(byte cidrBits)
    {
        if (cidrBits > 32)
            throw new ArgumentOutOfRangeException(nameof(cidrBits), "CIDR bits cannot exceed 32");
            
        uint mask = cidrBits == 0 ? 0 : 0xFFFFFFFF << (32 - cidrBits);
            
        byte[] bytes = new byte[]
        {
            (byte)((mask >> 24) & 0xFF),
            (byte)((mask >> 16) & 0xFF),
            (byte)((mask >> 8) & 0xFF),
            (byte)(mask & 0xFF)
        };
            
        return new IPAddress(bytes);
    }
}
