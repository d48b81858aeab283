/*
 * UDPParser turns a raw datagram into a Result that pairs the sender with a packet. The subclass's
 * Parse builds the packet from the bytes, then the packet's own Parse runs before the result is
 * returned.
 */
using System.Net;
using Core.Net.Misc;
using Core.Services;

namespace Core.Net.UDP;

public class UDPPacket : Packet
{
    
}

public abstract class UDPParser
{
    public class Result
    {
        public IPEndPoint Sender;
        public UDPPacket Packet;
    }

    /// <summary>
    /// Must return a non-null packet, because ParseRaw calls Parse on it immediately.
    /// </summary>
    protected abstract UDPPacket Parse(byte[] rawData);
    
    public Result ParseRaw(UDPRawPacket rawPacket)
    {
        var packet = Parse(rawPacket.Data);
        packet.Parse();
        return new Result()
        {
            Sender = rawPacket.Sender,
            Packet = packet
        };
    }
}
