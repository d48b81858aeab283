/*
 * Builds outgoing payloads for four packet types. Serialize picks the writer by runtime type, and
 * each writer asks CreatePacketBuffer for a zero-filled array that already holds the 12-byte
 * header. The writer then sets its own fields at the same offsets the parser reads, and any byte
 * it does not set stays zero. A packet whose ProtocolVersion is 0 goes out with the default
 * version, and any other packet type throws NotSupportedException.
 */
using System.Buffers.Binary;
using System.Text;

namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Serializes the strongly typed Art-Net packets that this runtime can originate.
/// </summary>
public static class ArtNetPacketSerializer
{
    private static readonly byte[] ArtNetHeader = Encoding.ASCII.GetBytes("Art-Net\0");

    /// <summary>
    /// Serializes a supported packet into its complete Art-Net UDP payload.
    /// </summary>
    public static byte[] Serialize(ArtNetPacket packet, ushort defaultProtocolVersion = 14)
    {
        ArgumentNullException.ThrowIfNull(packet);

        return packet switch
        {
            ArtPollPacket poll => SerializePoll(poll, defaultProtocolVersion),
            ArtTodRequestPacket todRequest => SerializeTodRequest(todRequest, defaultProtocolVersion),
            ArtTodControlPacket todControl => SerializeTodControl(todControl, defaultProtocolVersion),
            ArtRdmPacket rdm => SerializeRdm(rdm, defaultProtocolVersion),

            // Not implemented
            _ => throw new NotSupportedException($"Serialization is not implemented for {packet.GetType().Name}.")
        };
    }

    private static byte[] SerializePoll(ArtPollPacket packet, ushort defaultProtocolVersion)
    {
        // Fourteen bytes: the header, TalkToMe at 12 and Priority at 13.
        var data = CreatePacketBuffer(packet.OpCode, 14, packet.ProtocolVersion, defaultProtocolVersion);
        data[12] = packet.TalkToMe;
        data[13] = packet.Priority;
        return data;
    }

    private static byte[] SerializeTodRequest(ArtTodRequestPacket packet, ushort defaultProtocolVersion)
    {
        // Cap at 32 entries (ArtNet spec limitation)
        var clampedAddCount = packet.AddCount == 0 ? Math.Min(packet.Addresses.Length, 32) : Math.Min(packet.AddCount, (byte)Math.Min(packet.Addresses.Length, 32));

        // For example, AddCount 0 with 40 addresses sends 32, and AddCount 10 with 3 addresses
        // sends 3; the buffer grows by exactly that count.
        var data = CreatePacketBuffer(packet.OpCode, 24 + clampedAddCount, packet.ProtocolVersion, defaultProtocolVersion);
        data[21] = packet.Net;
        data[22] = packet.Command;
        data[23] = (byte)clampedAddCount;

        if (clampedAddCount > 0)
        {
            packet.Addresses.AsSpan(0, clampedAddCount).CopyTo(data.AsSpan(24, clampedAddCount));
        }

        return data;
    }

    private static byte[] SerializeTodControl(ArtTodControlPacket packet, ushort defaultProtocolVersion)
    {
        var data = CreatePacketBuffer(packet.OpCode, 24, packet.ProtocolVersion, defaultProtocolVersion);
        data[21] = packet.Net;
        data[22] = packet.Command;
        data[23] = packet.Address;
        return data;
    }

    private static byte[] SerializeRdm(ArtRdmPacket packet, ushort defaultProtocolVersion)
    {
        // The buffer ends exactly where RdmData ends, so the copy at offset 24 always fits.
        var data = CreatePacketBuffer(packet.OpCode, 24 + packet.RdmData.Length, packet.ProtocolVersion, defaultProtocolVersion);
        // A zero RdmVersion is written as 0x01.
        data[12] = packet.RdmVersion == 0 ? (byte)0x01 : packet.RdmVersion;
        data[21] = packet.Net;
        data[22] = packet.Command;
        data[23] = packet.SubUni;

        if (packet.RdmData.Length != 0)
        {
            packet.RdmData.CopyTo(data.AsSpan(24));
        }

        return data;
    }

    private static byte[] CreatePacketBuffer(ArtNetOpCode opCode, int length, ushort packetProtocolVersion, ushort defaultProtocolVersion)
    {
        var data = new byte[length];
        ArtNetHeader.CopyTo(data, 0);
        // The opcode goes low byte first and the version high byte first, mirroring the parser:
        // OpPoll gives 0x00 0x20, and version 14 gives 0x00 0x0E.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8, 2), (ushort)opCode);
        var protocolVersion = packetProtocolVersion == 0 ? defaultProtocolVersion : packetProtocolVersion;
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(10, 2), protocolVersion);
        return data;
    }
}
