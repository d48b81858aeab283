/*
 * Turns a raw UDP payload into a typed packet. Parse checks the length and the 8-byte ID, reads
 * the opcode and protocol version, then hands the payload to exactly one per-type reader. Each
 * reader takes fields at fixed offsets and falls back to zero, an empty string or array, or
 * IPAddress.None for any field the payload is too short to hold, so a truncated packet still
 * parses instead of throwing. Opcodes without a reader become an ArtNetRawPacket carrying the
 * bytes after the 12-byte header. A null result means the payload is not Art-Net.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Minimal ArtNet UDP payload parser for common packets.
/// </summary>
public static class ArtNetPacketParser
{
    /// <summary>
    /// Eight bytes including the trailing NUL, compared against the first eight bytes of every
    /// payload.
    /// </summary>
    private static readonly byte[] ArtNetHeader = Encoding.ASCII.GetBytes("Art-Net\0");

    public static ArtNetPacket? Parse(byte[] udpPayload)
    {
        // Twelve bytes cover the ID, opcode and protocol version; anything shorter is dropped as
        // null rather than parsed.
        if (udpPayload.Length < 12)
        {
            return null;
        }

        var span = udpPayload.AsSpan();
        if (!span[..8].SequenceEqual(ArtNetHeader))
        {
            return null;
        }

        // The opcode is little-endian and the version big-endian: bytes 0x00 0x50 give 0x5000
        // (OpDmx), and bytes 0x00 0x0E give version 14.
        var opCodeValue = (ushort)(span[8] | (span[9] << 8));
        var protocolVersion = (ushort)((span[10] << 8) | span[11]);
        // A number not listed in ArtNetOpCode still casts and reaches the default arm below.
        var opCode = (ArtNetOpCode)opCodeValue;

        // OpIpProgReply has no arm here, so it ends up as an ArtNetRawPacket, like any unknown
        // value, with the opcode kept as its raw number.
        return opCode switch
        {
            ArtNetOpCode.OpDmx => ParseDmx(udpPayload, protocolVersion),
            ArtNetOpCode.OpPoll => ParsePoll(udpPayload, protocolVersion),
            ArtNetOpCode.OpPollReply => ParsePollReply(udpPayload, protocolVersion),
            ArtNetOpCode.OpRdm => ParseRdm(udpPayload, protocolVersion),
            ArtNetOpCode.OpTodRequest => ParseTodRequest(udpPayload, protocolVersion),
            ArtNetOpCode.OpTodData => ParseTodData(udpPayload, protocolVersion),
            ArtNetOpCode.OpTodControl => ParseTodControl(udpPayload, protocolVersion),
            ArtNetOpCode.OpIpProg => ParseIpProg(udpPayload, protocolVersion),
            _ => new ArtNetRawPacket(opCodeValue)
            {
                ProtocolVersion = protocolVersion,
                Payload = udpPayload.Length > 12 ? udpPayload[12..] : Array.Empty<byte>(),
            },
        };
    }

    private static ArtDmxPacket ParseDmx(byte[] data, ushort protocolVersion)
    {
        var sequence = data.Length > 12 ? data[12] : (byte)0;
        var physical = data.Length > 13 ? data[13] : (byte)0;
        // Universe is read low byte first, while the data length on the next line is read high
        // byte first.
        var universe = data.Length > 15 ? (ushort)(data[14] | (data[15] << 8)) : (ushort)0;
        var length = data.Length > 17 ? (ushort)((data[16] << 8) | data[17]) : (ushort)0;
        // The slice is bounded by both the declared length and the payload: a declared length of
        // 512 with a 100-byte payload gives 82 bytes, while DataLength still reports 512.
        var dmxData = data.Length > 18 ? data[18..Math.Min(18 + length, data.Length)] : Array.Empty<byte>();

        return new ArtDmxPacket
        {
            ProtocolVersion = protocolVersion,
            Sequence = sequence,
            Physical = physical,
            Universe = universe,
            DataLength = length,
            DmxData = dmxData,
        };
    }

    private static ArtPollPacket ParsePoll(byte[] data, ushort protocolVersion)
    {
        var talkToMe = data.Length > 12 ? data[12] : (byte)0;
        var priority = data.Length > 13 ? data[13] : (byte)0;

        return new ArtPollPacket
        {
            ProtocolVersion = protocolVersion,
            TalkToMe = talkToMe,
            Priority = priority,
        };
    }

    private static ArtPollReplyPacket ParsePollReply(byte[] data, ushort protocolVersion)
    {
        // The node IP is at bytes 10-13 and the port at 14-15, low byte first; multi-byte fields
        // use >= because the test is against the field's end.
        var ip = data.Length >= 14 ? new IPAddress(data.AsSpan(10, 4)) : IPAddress.None;
        var port = data.Length >= 16 ? (ushort)(data[14] | (data[15] << 8)) : (ushort)0;
        // The firmware version is big-endian, unlike the port above.
        var versionInfo = data.Length >= 18 ? (ushort)((data[16] << 8) | data[17]) : (ushort)0;
        var netSwitch = data.Length > 18 ? data[18] : (byte)0;
        var subSwitch = data.Length > 19 ? data[19] : (byte)0;
        var oemCode = data.Length >= 22 ? (ushort)((data[20] << 8) | data[21]) : (ushort)0;
        // The ESTA manufacturer code, low byte first.
        var estaManufacturerCode = data.Length >= 26 ? (ushort)(data[24] | (data[25] << 8)) : (ushort)0;
        // Names are fixed-width ASCII fields of 18 and 64 bytes with trailing NUL padding removed;
        // a name stays empty unless its whole field is present.
        var shortName = data.Length >= 44 ? Encoding.ASCII.GetString(data, 26, 18).TrimEnd('\0') : string.Empty;
        var longName = data.Length >= 108 ? Encoding.ASCII.GetString(data, 44, 64).TrimEnd('\0') : string.Empty;
        // The port count is big-endian at 172-173, and the four port-type bytes follow at 174-177.
        var portCount = data.Length >= 174 ? (ushort)((data[172] << 8) | data[173]) : (ushort)0;
        var portTypes = data.Length >= 178 ? data[174..178] : Array.Empty<byte>();
        // Only the four bytes at 190-193 are kept as output universes; the MAC address, bind IP
        // and bind index sit at 201-211.
        var outputUniverses = data.Length >= 194 ? data[190..194] : Array.Empty<byte>();
        var macAddress = data.Length >= 207 ? data[201..207] : Array.Empty<byte>();
        var bindIp = data.Length >= 211 ? new IPAddress(data.AsSpan(207, 4)) : IPAddress.None;
        var bindIndex = data.Length > 211 ? data[211] : (byte)0;

        return new ArtPollReplyPacket
        {
            ProtocolVersion = protocolVersion,
            NodeIP = ip,
            Port = port,
            FirmwareVersion = versionInfo,
            NetSwitch = netSwitch,
            SubSwitch = subSwitch,
            OemCode = oemCode,
            ManufacturerCode = estaManufacturerCode,
            ShortName = shortName,
            LongName = longName,
            PortCount = portCount,
            PortTypes = portTypes,
            OutputUniverses = outputUniverses,
            MacAddress = macAddress,
            BindIP = bindIp,
            BindIndex = bindIndex,
        };
    }

    private static ArtRdmPacket ParseRdm(byte[] data, ushort protocolVersion)
    {
        var rdmVersion = data.Length > 12 ? data[12] : (byte)0;
        var net = data.Length > 21 ? data[21] : (byte)0;
        var command = data.Length > 22 ? data[22] : (byte)0;
        var subUni = data.Length > 23 ? data[23] : (byte)0;
        // Bytes 13-20 are skipped, and everything from byte 24 to the end of the payload becomes
        // RdmData.
        var rdmData = data.Length > 24 ? data[24..] : Array.Empty<byte>();

        return new ArtRdmPacket
        {
            ProtocolVersion = protocolVersion,
            RdmVersion = rdmVersion,
            Net = net,
            Command = command,
            SubUni = subUni,
            RdmData = rdmData,
        };
    }

    private static ArtTodRequestPacket ParseTodRequest(byte[] data, ushort protocolVersion)
    {
        var net = data.Length > 21 ? data[21] : (byte)0;
        var command = data.Length > 22 ? data[22] : (byte)0;
        var addCount = data.Length > 23 ? data[23] : (byte)0;
        // Takes at most AddCount bytes from offset 24, fewer if the payload ends first: AddCount 5
        // with a 26-byte payload yields 2 addresses.
        var addresses = data.Length > 24 ? data[24..Math.Min(24 + addCount, data.Length)] : Array.Empty<byte>();

        return new ArtTodRequestPacket
        {
            ProtocolVersion = protocolVersion,
            Net = net,
            Command = command,
            AddCount = addCount,
            Addresses = addresses,
        };
    }

    private static ArtTodDataPacket ParseTodData(byte[] data, ushort protocolVersion)
    {
        var rdmVer = data.Length > 12 ? data[12] : (byte)0;
        var port = data.Length > 13 ? data[13] : (byte)0;
        var bindIndex = data.Length > 20 ? data[20] : (byte)0;
        var net = data.Length > 21 ? data[21] : (byte)0;
        var commandResponse = data.Length > 22 ? data[22] : (byte)0;
        var address = data.Length > 23 ? data[23] : (byte)0;
        var uidTotal = data.Length > 25 ? (ushort)((data[24] << 8) | data[25]) : (ushort)0;
        var blockCount = data.Length > 26 ? data[26] : (byte)0;
        var uidCount = data.Length > 27 ? data[27] : (byte)0;

        // The array always has UidCount entries, so callers can index it up to UidCount even on a
        // short payload.
        var uids = new byte[uidCount][];
        for (var i = 0; i < uidCount; i++)
        {
            // Each UID is six bytes from offset 28: with UidCount 3 and a 40-byte payload the
            // first two fit (ending at 34 and 40) and the third is zero-filled.
            var offset = 28 + (i * 6);
            if (offset + 6 <= data.Length)
            {
                uids[i] = data[offset..(offset + 6)];
            }
            else
            {
                uids[i] = new byte[6];
            }
        }

        return new ArtTodDataPacket
        {
            ProtocolVersion = protocolVersion,
            RdmVersion = rdmVer,
            Port = port,
            BindIndex = bindIndex,
            Net = net,
            CommandResponse = commandResponse,
            Address = address,
            UidTotal = uidTotal,
            BlockCount = blockCount,
            UidCount = uidCount,
            Uids = uids,
        };
    }

    private static ArtTodControlPacket ParseTodControl(byte[] data, ushort protocolVersion)
    {
        var net = data.Length > 21 ? data[21] : (byte)0;
        var command = data.Length > 22 ? data[22] : (byte)0;
        var address = data.Length > 23 ? data[23] : (byte)0;

        return new ArtTodControlPacket
        {
            ProtocolVersion = protocolVersion,
            Net = net,
            Command = command,
            Address = address,
        };
    }

    private static ArtIpProgPacket ParseIpProg(byte[] data, ushort protocolVersion)
    {
        // The command is at byte 14, and the addresses are read from 16, 20 and 26; bytes 24-25
        // are skipped.
        var command = data.Length > 14 ? data[14] : (byte)0;
        var ip = data.Length >= 20 ? new IPAddress(data.AsSpan(16, 4)) : IPAddress.None;
        var subnet = data.Length >= 24 ? new IPAddress(data.AsSpan(20, 4)) : IPAddress.None;
        var gateway = data.Length >= 30 ? new IPAddress(data.AsSpan(26, 4)) : IPAddress.None;

        return new ArtIpProgPacket
        {
            ProtocolVersion = protocolVersion,
            Command = command,
            ProgIp = ip,
            ProgSubnetMask = subnet,
            ProgDefaultGateway = gateway,
        };
    }
}
