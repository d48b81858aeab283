/*
 * Tests that RdmPacket encodes RDM requests and responses built from PIDDefinition field maps into
 * the E1.20 byte layout, and decodes such bytes back into typed parameter-data classes. Packet
 * fills the header fields and reading Data yields the encoded bytes. Decode runs the reverse path
 * by setting Data and calling Parse. DeviceInfoResponse supplies one DEVICE_INFO reply that both
 * the round-trip test and the checksum test reuse.
 */
using RDM;
using RDM.PID.CompileTime.ESTA;
using Xunit;

namespace Core.Tests;

public class RdmPacketTests
{
    static readonly RdmUid Controller = new("08A4:00010000");
    static readonly RdmUid Fixture = new("08A4:00020001");

    /// <summary>
    /// Fixes the transaction number at 5, which appears as the 05 byte in the expected GET
    /// encoding; portOrResponse is 0x01 for requests and 0x00 for responses.
    /// </summary>
    static RdmPacket Packet(RdmUid dest, RdmUid src, byte portOrResponse, RDMCommandClass cc, ParameterId pid, RDM.PID.PD.PDSection pd) =>
        new() { DestinationId = dest, SourceId = src, TransactionNumber = 5, PortId_Response = portOrResponse, CommandClass = cc, ParameterId = pid, PDSection = pd };

    static RdmPacket Decode(byte[] bytes)
    {
        // Parse reads the header and PD from Data, so Data must be set first.
        var p = new RdmPacket { Data = bytes };
        p.Parse();
        return p;
    }

    static byte[] DeviceInfoResponse()
    {
        var response = PIDDefinition.Get(ParameterId.DEVICE_INFO).CreateGetResponse();
        response["ProtocolMajor"] = (byte)1;
        response["DeviceModelId"] = (ushort)0x1234;
        response["ProductCategory"] = (ProductCategory)0x0101;
        response["SoftwareVersionId"] = 0x01020304u;
        response["DmxFootprint"] = (ushort)7;
        response["DmxPersonality"] = (byte)1;
        response["PersonalityCount"] = (byte)2;
        response["DmxStartAddress"] = (ushort)1;
        response["SensorCount"] = (byte)2;
        return Packet(Controller, Fixture, 0x00, RDMCommandClass.GET_RESPONSE, ParameterId.DEVICE_INFO, response).Data;
    }

    /// <summary>
    /// Every test here calls Modules.Start() before it uses PIDDefinition.Get.
    /// </summary>
    [Fact]
    public void DeviceInfoGetAndResponseDecodeThroughPidRegistry()
    {
        Modules.Start();
        var request = PIDDefinition.Get(ParameterId.DEVICE_INFO).CreateGetRequest();
        var get = Packet(Fixture, Controller, 0x01, RDMCommandClass.GET, ParameterId.DEVICE_INFO, request);
        // E1.20: length 24 (from 0xCC, without checksum), GET 0x20, PID 0x0060, no PD, additive checksum.
        Assert.Equal("01-18-08-A4-00-02-00-01-08-A4-00-01-00-00-05-01-00-00-00-20-00-60-00-02-C7", BitConverter.ToString(get.Data));

        var bytes = DeviceInfoResponse();
        // PD length 19, fields in E1.20 order.
        Assert.Equal("13-01-00-12-34-01-01-01-02-03-04-00-07-01-02-00-01-00-00-02", BitConverter.ToString(bytes, 22, 20));

        var decoded = Decode(bytes);
        var info = Assert.IsType<DeviceInfo.GetResponse>(decoded.PDSection);
        Assert.Equal(Fixture, decoded.SourceId);
        Assert.Equal((ushort)0x1234, info.DeviceModelId);
        Assert.Equal(0x01020304u, info.SoftwareVersionId);
        Assert.Equal((ushort)7, info.DmxFootprint);
        Assert.Equal((ushort)1, info.DmxStartAddress);
        Assert.Equal((byte)2, info.SensorCount);
    }

    [Fact]
    public void DeviceLabelSetCarriesTheTextAndGetResponseDecodes()
    {
        Modules.Start();
        var set = PIDDefinition.Get(ParameterId.DEVICE_LABEL).CreateSetRequest();
        set["DeviceLabel"] = "Stage left";
        var setBytes = Packet(Fixture, Controller, 0x01, RDMCommandClass.SET, ParameterId.DEVICE_LABEL, set).Data;
        // Offset 19 starts at the command class: SET 0x30, PID 0x0082, PDL 0x0A (ten bytes for
        // "Stage left") and then the ten label bytes, fourteen bytes in all.
        Assert.Equal("30-00-82-0A-" + BitConverter.ToString("Stage left"u8.ToArray()), BitConverter.ToString(setBytes, 19, 14));

        var response = PIDDefinition.Get(ParameterId.DEVICE_LABEL).CreateGetResponse();
        response["DeviceLabel"] = "Stage left";
        var decoded = Decode(Packet(Controller, Fixture, 0x00, RDMCommandClass.GET_RESPONSE, ParameterId.DEVICE_LABEL, response).Data);

        Assert.Equal("Stage left", Assert.IsType<DeviceLabel.GetResponse>(decoded.PDSection).DeviceLabel);
    }

    [Theory]
    [InlineData(25)]  // a PD byte (DeviceModelId)
    [InlineData(43)]  // the checksum itself
    public void PacketWithBadChecksumIsRejected(int corruptedIndex)
    {
        Modules.Start();
        var bytes = DeviceInfoResponse();
        // XOR with 0x01 flips only the lowest bit, so index 25 turns the DeviceModelId high byte
        // 0x12 into 0x13, and index 43 changes the checksum's low byte.
        bytes[corruptedIndex] ^= 0x01;

        // Assert.Throws matches the exact type Exception, and the message naming the checksum is
        // on its inner exception.
        var e = Assert.Throws<Exception>(() => Decode(bytes));
        Assert.Contains("Checksum", e.InnerException!.Message);
    }
}
