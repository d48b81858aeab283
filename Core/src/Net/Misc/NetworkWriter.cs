/*
 * Writes values through a BinaryWriter. Multi-byte integers are reversed from BitConverter's
 * host-order bytes, so on a little-endian host they come out big-endian, matching NetworkReader.
 * Dispose always disposes the wrapped writer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Core.Net.Misc;

public class NetworkWriter : IDisposable
{
    private BinaryWriter w;

    public Stream BaseStream =>
        w.BaseStream;
    
    public NetworkWriter(BinaryWriter w)
    {
        this.w = w;
    }

    public void WriteLittleEndian(ushort v)
    {
        // Host-order bytes, not reversed.
        w.Write(BitConverter.GetBytes(v));
    }
    
    public void Write(bool b)
    {
        w.Write(b);
    }

    public void Write(byte b)
    {
        w.Write(b);
    }

    public void Write(byte[] buffer)
    {
        w.Write(buffer);
    }

    public void Write(char[] buffer)
    {
        // Chars pass through BinaryWriter's own encoding rather than being written one byte each.
        w.Write(buffer);
    }

    public void Write(ushort v)
    {
        // 0x1234 on a little-endian host gives GetBytes [34,12], reversed to [12,34].
        w.Write(BitConverter.GetBytes(v).Reverse().ToArray());
    }

    public void Write(uint v)
    {
        w.Write(BitConverter.GetBytes(v).Reverse().ToArray());
    }

    public void Write(short v)
    {
        w.Write(BitConverter.GetBytes(v).Reverse().ToArray());
    }

    public void Write(int v)
    {
        w.Write(BitConverter.GetBytes(v).Reverse().ToArray());
    }

    public void Write(String v)
    {
        // Keeps each char's low byte, with no length prefix or terminator: "AB" writes 41 42.
        w.Write(v.Select(c => (byte)c).ToArray());
    }

    public void Write(IPAddress address)
    {
        // Four bytes for IPv4, sixteen for IPv6.
        w.Write(address.GetAddressBytes());
    }

    public void Write(ByteData d)
    {
        w.Write(d.Data);
    }

    public byte[] GetBuffer()
    {
        // Requires a MemoryStream base stream. The array returned is the stream's internal buffer,
        // which can extend past the bytes written, so Position or Length marks the valid part.
        return (w.BaseStream as MemoryStream).GetBuffer();
    }
    
    public void Dispose()
    {
        w?.Dispose();
    }
}
