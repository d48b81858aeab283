/*
 * Wraps a BinaryReader to read big-endian integers through NetConverter, and rejects short reads.
 * ReadUInt16LittleEndian instead uses BitConverter's host order. By default leaveOpen is true, so
 * Dispose only closes the reader when false was passed.
 */
using System;
using System.IO;
using System.Net;

namespace Core.Net.Misc;

public class NetworkReader : IDisposable
{
    private BinaryReader r;
    private bool _LeaveOpen;
    
    public NetworkReader(BinaryReader r, bool leaveOpen = true)
    {
        this.r = r;
        _LeaveOpen = leaveOpen;
    }

    public Stream BaseStream =>
        r.BaseStream;
    
    public bool ReadBoolean()
    {
        return r.ReadBoolean();
    }

    public byte ReadByte()
    {
        return r.ReadByte();
    }
    
    public byte[] ReadBytes(int count)
    {
        // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of throwing.
        // The check turns that into an exception, so fixed-size fields are never decoded from
        // partial data.
        var bytes = r.ReadBytes(count);
        
        if (bytes.Length < count)
            throw new Exception($"Could only read {bytes.Length} bytes, but {count} where requested. End of buffer reached.");
        
        return bytes;
    }

    public ushort ReadUInt16LittleEndian()
    {
        // Uses host byte order, which is little-endian only on little-endian machines.
        return BitConverter.ToUInt16(ReadBytes(2), 0);
    }

    public ushort ReadUInt16()
    {
        return NetConverter.ToUShort(ReadBytes(2));
    }

    public uint ReadUInt32()
    {
        return NetConverter.ToUInt(ReadBytes(4));
    }

    public short ReadInt16()
    {
        return NetConverter.ToShort(ReadBytes(2));
    }

    public int ReadInt32()
    {
        return NetConverter.ToInt(ReadBytes(4));
    }

    public IPAddress ReadIPAddress()
    {
        // Always reads four bytes, so only IPv4 addresses are read.
        return new IPAddress(ReadBytes(4));
    }

    public void Dispose()
    {
        if (_LeaveOpen)
            return;
        r?.Dispose();
    }
}
