/*
 * Exercises an ArtNetRuntime that is shared by every test through the class fixture, covering node
 * and device discovery, RDM reads and writes, parsing of padded RDM responses, a firmware upload,
 * and requests to a UID that never answers. Each test first waits on node.DeviceAsync until
 * discovery has registered the fixture it needs. All tests use one runtime and node, so what one
 * test changes stays in place for the others. This includes a device label written by one test and
 * the upload operation that another test swaps in.
 */
using System.Collections.Concurrent;
using System.Net;
using CalraNo.telrebex;
using CalraNo.telrebex.RDM;
using CalraNo.telrebex.RDM.Ftc;
using Xunit;

namespace Telrebex.Tests;

/// <summary>
/// The Art-Net jobs of ArtNetService, run through CalraNo.telrebex against the stand-in node.
/// </summary>
public sealed class ArtNetRuntimeTests(StandInNodeFixture node) : IClassFixture<StandInNodeFixture>
{
    /// <summary>
    /// The node answers from this address, and the discovery test expects the node and every device
    /// to report it.
    /// </summary>
    private static readonly IPAddress NodeIp = IPAddress.Parse("10.99.0.2");
    private static readonly RdmUid W300 = new(0x08A4, 0x0134_0001);
    private static readonly RdmUid W600 = new(0x08A4, 0x0133_0002);
    /// <summary>
    /// This fixture is the upload target, and its software version label changes once an upload
    /// completes.
    /// </summary>
    private static readonly RdmUid UnknownFtcFixture = new(0x08A4, 0x7FF0_0003);

    [Fact]
    public async Task Discovery_FindsTheNodeAndItsFixtures()
    {
        // Awaiting all three UIDs first makes sure device discovery has registered them before the
        // count below is checked.
        await node.DeviceAsync(W300);
        await node.DeviceAsync(W600);
        await node.DeviceAsync(UnknownFtcFixture);

        ArtNetNode found = Assert.Single(node.Runtime.Nodes);
        Assert.Equal(NodeIp, found.NodeIP);
        // ArtPollReply carries the ESTA manufacturer code low byte first.
        Assert.Equal((ushort)0x08A4, found.ManufacturerCode);
        // The node reports exactly one output port, at address (0, 0), and all three fixtures sit
        // behind it.
        Assert.Equal(new ArtNetPortAddress(0, 0), Assert.Single(found.OutputPorts).Address);
        Assert.All(node.Runtime.Devices, d => Assert.Equal(NodeIp, d.NodeIP));
        Assert.Equal(3, node.Runtime.Devices.Count());
    }

    [Fact]
    public async Task Rdm_GetAndSet_LabelAndDmxStartAddress()
    {
        ArtNetRdmDevice device = await node.DeviceAsync(W600);

        Assert.Equal("Zenit W600 G2", await node.Rdm.GetDeviceLabelAsync(device));
        Assert.True((await node.Rdm.SetDeviceLabelAsync(device, "Truss left")).IsAck);
        Assert.Equal("Truss left", await node.Rdm.GetDeviceLabelAsync(device));

        Assert.Equal((ushort)5, await node.Rdm.GetDmxStartAddressAsync(device));
        Assert.True((await node.Rdm.SetDmxStartAddressAsync(device, 300)).IsAck);
        Assert.Equal((ushort)300, await node.Rdm.GetDmxStartAddressAsync(device));
    }

    [Fact]
    public void Rdm_ResponseWithPaddingAfterTheChecksum_IsParsed()
    {
        byte[] label = "Truss left"u8.ToArray();
        // The serialized packet starts with the RDM start code, which the slice below removes
        // before two zero bytes are appended after the checksum.
        byte[] wire = RdmPacketParser.Serialize(new RdmPacket
        {
            DestinationUid = node.ControllerUid,
            SourceUid = W600,
            TransactionNumber = 7,
            CommandClass = RdmCommandClass.GetCommandResponse,
            ParameterId = RdmParameterId.DEVICE_LABEL,
            ParameterDataLength = (byte)label.Length,
            ParameterData = label,
        });

        // As an ArtRdm payload: without the start code, padded past the checksum.
        Assert.True(RdmPacketParser.TryParse([.. wire[1..], 0, 0], out RdmPacket? parsed));
        // The null-forgiving operator is sound here because TryParse returned true just above.
        Assert.Equal(label, parsed!.ParameterData);
    }

    [Fact]
    public async Task FirmwareUpload_ReachesCompleted_AndTheFixtureReportsTheNewVersion()
    {
        ArtNetRdmDevice device = await node.DeviceAsync(UnknownFtcFixture);
        string? before = await node.Rdm.GetSoftwareVersionLabelAsync(device);

        // Swapped on the running runtime the way ArtNetService does when the upload limits change.
        ArtNetFtcUploadOperation upload = new(node.ControllerUid, null, 3, 1, 2);
        // RemoveOperation returns true only when the fixture's own upload operation was
        // registered, so the new one replaces it rather than running alongside it.
        Assert.True(node.Runtime.RemoveOperation(node.Ftc));
        node.Runtime.AddOperation(upload);
        // The queue is concurrent because ProgressChanged may be raised on the runtime's thread
        // while the test is still running.
        ConcurrentQueue<FtcUploadState> states = new();
        upload.ProgressChanged += (_, progress) => states.Enqueue(progress.State);

        byte[] firmware = new byte[1000];
        new Random(7).NextBytes(firmware);
        FtcUploadResult result = await upload.UploadAsync(device, firmware, new FtcUploadOptions { OverwriteInterPacketDelay = -1 });

        Assert.True(result.Success, result.Message);
        Assert.Equal(FtcUploadState.Completed, result.FinalState);
        Assert.Equal(firmware.Length, result.BytesTransferred);
        // The app starts its reboot wait on FlashingCompleted.
        Assert.Contains(FtcUploadState.FlashingCompleted, states);
        Assert.Equal("V1.0.0", before);
        Assert.Equal("V1.0.1", await node.Rdm.GetSoftwareVersionLabelAsync(device));
    }

    [Fact]
    public async Task Rdm_RequestToAUidThatDoesNotAnswer_EndsWithoutAValue()
    {
        ArtNetRdmDevice known = await node.DeviceAsync(W300);
        // This copies the known device's routing fields, so the request goes out through the same
        // node port but to a UID that nothing answers.
        ArtNetRdmDevice absent = new() { Uid = new RdmUid(0x08A4, 0x0134_00FF), NodeIP = known.NodeIP, PortAddress = known.PortAddress, Port = known.Port, BindIndex = known.BindIndex };

        // As ArtNetService.PingDeviceAsync asks: one attempt, a short timeout.
        Assert.Null(await node.Rdm.GetDmxStartAddressAsync(absent, 1, TimeSpan.FromMilliseconds(300)));
        // GetAsync reports the missing reply through TimedOut on its result rather than returning
        // null, here after two attempts.
        Assert.True((await node.Rdm.GetAsync(absent, RdmParameterId.DEVICE_LABEL, 2, TimeSpan.FromMilliseconds(300))).TimedOut);
    }
}
