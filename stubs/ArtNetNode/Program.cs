// Stand-in for a real Art-Net node with RDM fixtures on its output port (the hosts LanteTra's
// ArtNetService talks to over UDP 6454). Built on CalraNo.telrebex's own packet and RDM classes.
// It answers ArtPoll with ArtPollReply, ArtTodRequest/ArtTodControl with ArtTodData and ArtRdm
// GET/SET requests for the fixtures below (values kept in memory, firmware uploads over the FTC
// PIDs). Run it in its own network namespace with netns.sh beside this file.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ArtNetNode;
using CalraNo.telrebex;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;

const int ArtNetPort = 6454;
const byte Net = 0, SubUni = 0;

// The node announces the first non-loopback IPv4 address it finds (in its namespace: 10.99.0.2).
IPAddress nodeIp = args.Length > 0 ? IPAddress.Parse(args[0])
    : NetworkInterfaceManager.GetAvailableInterfaces().FirstOrDefault()?.IPAddress ?? IPAddress.Loopback;

StandInFixture[] fixtures =
[
    new(new RdmUid(0x08A4, 0x0134_0001), "Zenit W300 G2", 1, "V1.4.2", [("4 channels", 4), ("8 channels", 8)]),
    new(new RdmUid(0x08A4, 0x0133_0002), "Zenit W600 G2", 5, "V1.4.2", [("4 channels", 4), ("8 channels", 8)]),
    new(new RdmUid(0x08A4, 0x7FF0_0003), "Unknown FTC Fixture", 9, "V1.0.0", [("Standard", 8), ("Extended", 12), ("Basic", 3)]),
];

using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
socket.Bind(new IPEndPoint(IPAddress.Any, ArtNetPort));
Console.WriteLine($"Art-Net stand-in node on {nodeIp}:{ArtNetPort}, port {Net}:{SubUni}, fixtures {string.Join(", ", fixtures.Select(f => f.Uid))}");

byte[] buffer = new byte[2048];
EndPoint any = new IPEndPoint(IPAddress.Any, 0);
while (true)
{
    SocketReceiveFromResult received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any);
    IPEndPoint sender = new(((IPEndPoint)received.RemoteEndPoint).Address, ArtNetPort);
    byte[]? reply = ArtNetPacketParser.Parse(buffer[..received.ReceivedBytes]) switch
    {
        ArtPollPacket => PollReply(),
        ArtTodRequestPacket request when request.Net == Net && request.Addresses.Contains(SubUni) => TodData(),
        ArtTodControlPacket control when control.Net == Net && control.Address == SubUni => TodData(),
        ArtRdmPacket rdm when rdm.Net == Net && rdm.SubUni == SubUni && rdm.RdmData.Length > 0 => Rdm(rdm.RdmData),
        _ => null,
    };

    if (reply is not null)
    {
        // A sender the node has no route back to (a controller changing its address) stays
        // unanswered, as on a real line; the node keeps running.
        try { await socket.SendToAsync(reply, SocketFlags.None, sender); } catch (SocketException) { }
    }
}

byte[] Header(ArtNetOpCode opCode, int length)
{
    byte[] data = new byte[length];
    "Art-Net\0"u8.CopyTo(data);
    BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), (ushort)opCode);
    BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(10), 14);
    return data;
}

// Field offsets as ArtNetPacketParser reads them; one output port.
byte[] PollReply()
{
    byte[] data = Header(ArtNetOpCode.OpPollReply, 239);
    nodeIp.GetAddressBytes().CopyTo(data, 10);
    BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(14), ArtNetPort);
    BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(16), 0x0100);
    data[18] = Net;
    BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(24), 0x08A4);
    Encoding.ASCII.GetBytes("LanteTra Node").CopyTo(data, 26);
    Encoding.ASCII.GetBytes("LanteTra stand-in Art-Net node").CopyTo(data, 44);
    BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(172), 1);
    data[174] = 0x80; // port 1 outputs DMX512
    data[190] = SubUni;
    byte[] mac = [0x02, 0x00, .. nodeIp.GetAddressBytes()];
    mac.CopyTo(data, 201);
    nodeIp.GetAddressBytes().CopyTo(data, 207);
    data[211] = 1;
    return data;
}

byte[] TodData()
{
    byte[] data = Header(ArtNetOpCode.OpTodData, 28 + fixtures.Length * RdmUid.Size);
    data[12] = 1;
    data[13] = 1;
    data[20] = 1;
    data[21] = Net;
    data[23] = SubUni;
    BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(24), (ushort)fixtures.Length);
    data[27] = (byte)fixtures.Length;
    for (int i = 0; i < fixtures.Length; i++)
    {
        fixtures[i].Uid.WriteTo(data.AsSpan(28 + i * RdmUid.Size));
    }

    return data;
}

// Requests to a UID no fixture has stay unanswered, as on a real line.
byte[]? Rdm(byte[] rdmData)
{
    ReadOnlySpan<byte> slice = rdmData[0] == RdmConstants.ScRdm ? rdmData.AsSpan(1) : rdmData;
    if (!RdmPacketParser.TryParse(slice, out RdmPacket? request) || request is null || request.IsResponse
        || fixtures.FirstOrDefault(f => f.Uid == request.DestinationUid) is not { } fixture)
    {
        return null;
    }

    (RdmResponseType type, byte[] parameterData) = request.CommandClass == RdmCommandClass.GetCommand
        ? fixture.Get(request.ParameterId, request.ParameterData)
        : fixture.Set(request.ParameterId, request.ParameterData);
    byte[] response = RdmPacketParser.Serialize(new RdmPacket
    {
        DestinationUid = request.SourceUid,
        SourceUid = fixture.Uid,
        TransactionNumber = request.TransactionNumber,
        PortIdOrResponseType = (byte)type,
        SubDevice = request.SubDevice,
        CommandClass = request.CommandClass + 1,
        ParameterId = request.ParameterId,
        ParameterDataLength = (byte)parameterData.Length,
        ParameterData = parameterData,
    });
    return ArtNetPacketSerializer.Serialize(new ArtRdmPacket { RdmVersion = 1, Net = Net, SubUni = SubUni, RdmData = response[1..] });
}
