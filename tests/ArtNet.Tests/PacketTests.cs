/*
 * Checks that Art-Net packets written by the packet classes carry the expected bytes and parse
 * back to the same type and field values, and that an RDM request through the queued socket times
 * out. The byte checks follow the Art-Net layout: the eight-byte "Art-Net" header, then the opcode
 * and the protocol version. Each round trip writes a packet's Data and feeds it to the parser as
 * one datagram, so writing and parsing are tested together. The timeout test sends through an
 * interface that has no socket, so no reply can come back.
 */
using System.Net;
using System.Net.NetworkInformation;
using ArtNet;
using ArtNet.Packets;
using Core;
using Core.Services;
using NetworkInterface = DeviceModel.Model.NetworkInterface;
using RDM;
using RDM.PID.CompileTime.ESTA;
using Xunit;

namespace ArtNet.Tests;

/// <summary>Art-Net packets as the node discovery and RDM transport build and parse them, and the RDM transport's requests.</summary>
public class PacketTests
{
    /// <summary>
    /// The module static constructors must run before any test, or PIDDefinition.Get and the
    /// parser's type registry would be empty.
    /// </summary>
    static PacketTests() => Modules.Register();

    private static T RoundTrip<T>(ArtNetPacket packet) where T : ArtNetPacket
    {
        // The sender is loopback on the Art-Net port; the parser picks the packet class from the
        // opcode in the bytes, and IsType fails the test if it picks another class.
        var result = new ArtNetParser().ParseRaw(new UDPRawPacket { Data = packet.Data, Sender = new IPEndPoint(IPAddress.Loopback, ArtNetInterface.ArtNetPort) });
        return Assert.IsType<T>(result.Packet);
    }

    [Fact]
    public void ArtPoll_is_written_with_header_and_parsed_back_by_opcode()
    {
        var poll = new ArtPoll();
        // After the header come the opcode low byte first, then version 14 high byte first, then
        // the flags and priority bytes, 14 bytes in all.
        Assert.Equal("Art-Net\0"u8.ToArray().Concat(new byte[] { 0x00, 0x20, 0x00, 14, 2, 0 }), poll.Data);
        RoundTrip<ArtPoll>(poll);
    }

    [Fact]
    public void ArtPollReply_round_trips_and_puts_the_ESTA_code_low_byte_first()
    {
        var reply = new ArtPollReply
        {
            Address = IPAddress.Parse("10.0.0.7"),
            EstaManufacturerId = 0x08A4,
            ShortName = "Node",
            LongName = "Stand-in node",
            NumPorts = 2,
            NetSwitch = 1,
            SubSwitch = 2,
            SwOut = new byte[] { 3, 4, 0, 0 },
            Mac = new PhysicalAddress(new byte[] { 2, 0, 0, 0, 0, 7 }),
            BindIndex = 3,
        };
        // ESTA code 0x08A4 sits at offsets 24 and 25 as A4 then 08, the opposite order to the
        // version field.
        Assert.Equal(new byte[] { 0xA4, 0x08 }, reply.Data[24..26]);

        var back = RoundTrip<ArtPollReply>(reply);
        Assert.Equal((reply.Address, (ushort)0x08A4, "Node", "Stand-in node", (ushort)2, (byte)1, (byte)2, reply.Mac, (byte)3),
            (back.Address, back.EstaManufacturerId, back.ShortName, back.LongName, back.NumPorts, back.NetSwitch, back.SubSwitch, back.Mac, back.BindIndex));
        // SwOut is an array, so it is compared by element here rather than inside the tuple.
        Assert.Equal(reply.SwOut, back.SwOut);
    }

    [Fact]
    public void ArtAddress_sends_its_switches_names_and_command()
    {
        var address = new ArtAddress { NetSwitch = 0x81, BindIndex = 1, SubSwitch = 0x82, AcnPriority = 100, Command = ArtAddressCommand.AcClearOp1 };
        address.PortName[0] = (byte)'N';
        address.SwOut[0] = 0x83;

        // Header (10), version (2), switches (2), port name (18), long name (64), SwIn, SwOut, then SubSwitch, priority, command.
        byte[] data = address.Data;
        // Adding the comment's sizes: 10 + 2 + 2 + 18 + 64 + 4 + 4 + 1 + 1 + 1 = 107.
        Assert.Equal(107, data.Length);
        Assert.Equal(new byte[] { 0, 14, 0x81, 1, (byte)'N' }, data[10..15]);
        // Offsets 100 to 103 are SwOut, so 0x83 is its first byte; 104 holds SubSwitch 0x82, 105
        // the priority 100 and 106 the command byte.
        Assert.Equal(new byte[] { 0x83, 0, 0, 0, 0x82, 100, 0x90 }, data[100..107]);
    }

    [Fact]
    public void ArtRdm_carries_an_RDM_response_with_its_parameter_data()
    {
        var pd = (DmxStartAdress.GetResponse)PIDDefinition.Get(ParameterId.DMX_START_ADDRESS).Create(RDMCommandClass.GET_RESPONSE);
        pd.DmxStartAddress = 42;
        var packet = new ArtRdm
        {
            Net = 1,
            Address = 0x23,
            RdmPacket = new RdmPacket
            {
                DestinationId = new RdmUid(0x08A4, 0, 0),
                SourceId = new RdmUid(0x08A4, 0x0134, 5),
                TransactionNumber = 9,
                PortId_Response = (byte)RdmResponseType.RESPONSE_TYPE_ACK,
                CommandClass = RDMCommandClass.GET_RESPONSE,
                ParameterId = ParameterId.DMX_START_ADDRESS,
                PDSection = pd,
            },
        };

        var back = RoundTrip<ArtRdm>(packet);
        Assert.Equal(((byte)1, (byte)0x23), (back.Net, back.Address));
        RdmPacket rdm = back.RdmPacket;
        Assert.Equal((new RdmUid(0x08A4, 0x0134, 5), (byte)9, RDMCommandClass.GET_RESPONSE, ParameterId.DMX_START_ADDRESS),
            (rdm.SourceId, rdm.TransactionNumber, rdm.CommandClass, rdm.ParameterId));
        // The parameter data must come back as the typed DMX_START_ADDRESS response, not as raw
        // bytes, for the value 42 to be read.
        Assert.Equal((ushort)42, Assert.IsType<DmxStartAdress.GetResponse>(rdm.PDSection).DmxStartAddress);
    }

    [Fact]
    public async Task RDM_request_with_a_total_timeout_to_a_device_that_never_answers_times_out()
    {
        // An interface without a socket: its requests go nowhere and nothing answers.
        NetworkInterface ni = CObject.Create<NetworkInterface>(new UDPInterfaceDummy("eth0", "Demo", IPAddress.Loopback, IPAddress.Parse("255.0.0.0")));
        ni.Enabled = false;
        ArtNetInterface artNet = ni.GetOrCreateComponent<ArtNetInterface>();
        ni.Initialize();
        var socket = new QueuedRDMSocket(artNet) { IsRunning = true };
        var device = new RdmEndpoint(new IPEndPoint(IPAddress.Loopback, ArtNetInterface.ArtNetPort), 1, 0, new RdmUid(0x08A4, 0x0134, 1));

        // The total timeout runs out while the first attempt still waits for its answer.
        await Assert.ThrowsAsync<TimeoutException>(() => socket.RDMRequest(device, PIDDefinition.Get(ParameterId.DEVICE_INFO).CreateGetRequest(), TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(5)));
    }
}
