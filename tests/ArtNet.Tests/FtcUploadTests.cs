using Core;
using DeviceModel.Model;
using RDM;
using RDM.DeviceComponents.FTC;
using RDM.FTC;
using RDM.PID.PD;
using Xunit;

namespace ArtNet.Tests;

/// <summary>An FTC upload session run as FileSlotViewModel starts it, on a line that records what the session sends.</summary>
public class FtcUploadTests
{
    static FtcUploadTests() => Modules.Register();

    [Fact]
    public async Task Test_mode_upload_initiates_with_file_size_and_crc()
    {
        Device device = CObject.Create<Device>();
        device.RdmUid = new RdmUid("08A4:01340001");
        FTC_Directory directory = CObject.Create<FTC_Directory>();
        directory.TestMode = true;
        directory.Entries.Add(new FileSlot(1, "FIRMWARE", "bin", FTC_Responder_Capabilities.Accept_Upload));
        device.AddProperty("FTCDirectory", directory);
        RecordingLine line = device.AddComponent<RecordingLine>();
        UpdateTask upload = new(device, "123456789"u8.ToArray());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => directory.StartSession(upload.Target.CreateUploadSession(upload, UploadMode.ASYNC)));

        PDSection init = line.SetInitiate!;
        Assert.Equal(FTC_TransferFlags.FTC_TF_UPLOAD | FTC_TransferFlags.FTC_TF_TESTMODE, init["TransferFlags"]);
        Assert.Equal(9u, init["FileSize"]);
        // CRC-16/CCITT-FALSE check value of "123456789".
        Assert.Equal((ushort)0x29B1, init["FileCRC"]);
    }

    /// <summary>Answers GET FTC_INITIATE with "no session", keeps the SET FTC_INITIATE and stops the session there.</summary>
    public class RecordingLine : CComponent, IRDMDeviceLine
    {
        public PDSection? SetInitiate;

        public Task<PDSection> RDMRequest(PDSection rdmRequest, uint timeOut = 2500, uint retries = 3, CancellationToken c = default)
        {
            if (rdmRequest.CommandClass == RDMCommandClass.GET)
                return Task.FromResult(rdmRequest.PIDDefinition.CreateGetResponse());
            SetInitiate = rdmRequest;
            throw new OperationCanceledException();
        }

        public DateTime LastSeen { get; set; }
        public IObservable<IRDMPacket> ResponsePacketStream => throw new NotSupportedException();
        public uint InterPacketDelay { get; set; }
        public void RequestDelay(uint ms) => throw new NotSupportedException();
        public IRDMPacket Send(PDSection pd, bool dropPacket = false) => throw new NotSupportedException();
        public IRDMPacket QueuedSend(PDSection pd) => throw new NotSupportedException();
        public Task<PDSection> RDMRequest(PDSection rdmRequest, CancellationToken c = default) => throw new NotSupportedException();
        public Task<T> RDMRequest<T>(PDSection rdmRequest, uint timeOut = 2500, uint retries = 3, CancellationToken c = default) where T : PDSection => throw new NotSupportedException();
        public Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan timeOut, CancellationToken c = default) => throw new NotSupportedException();
        public Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default) => throw new NotSupportedException();
        public Task RDMRequestUntilFailure(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default) => throw new NotSupportedException();
        public ISet<ParameterId> SupportedParameters => throw new NotSupportedException();
        public ISet<ParameterId> DiscoveryParameters { get; set; } = null!;
    }
}
