using System.Reactive.Subjects;
using ArtNet.Ext;
using Core;
using Core.Net.Misc;
using DeviceModel.Model;
using RDM;
using RDM.DeviceComponents.FTC;
using RDM.FTC;
using RDM.PID.PD;
using Xunit;

namespace ArtNet.Tests;

/// <summary>An FTC upload session run as FileSlotViewModel starts it, on a line that records what the session sends.</summary>
/// <remarks>The download session and the generic parameter discovery run on the same line.</remarks>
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

    [Fact]
    public async Task Upload_of_a_file_one_byte_past_a_whole_block_sends_the_last_byte()
    {
        var (device, directory, line) = DeviceWithSlot(FTC_Responder_Capabilities.Accept_Upload);
        line.BlockSize = 8;
        // Nine bytes: one block of 8 and a last block of a single byte.
        UpdateTask upload = new(device, "123456789"u8.ToArray());
        FTC_Upload session = upload.Target.CreateUploadSession(upload, UploadMode.ASYNC);

        // Waits up to 5 s for the transfer, then stops the session either way.
        Task run = directory.StartSession(session);
        await Task.WhenAny(session.TransferComplete, Task.Delay(5000));
        await session.Cancel();

        // The transfer completes; the line then stops the session at the commit.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(TaskStatus.RanToCompletion, session.TransferComplete.Status);
        Assert.True(session.UploadComplete.IsCanceled);
    }

    [Fact]
    public async Task Invalid_file_crc_test_passes_when_the_device_reports_the_crc_error()
    {
        var (device, directory, line) = DeviceWithSlot(FTC_Responder_Capabilities.Accept_Upload);
        directory.Tests.InvalidFileCrcTest = true;
        line.BlockSize = 16;
        // The device reports the altered CRC it was sent for "123456789" (0x29B1) and the CRC error.
        line.CommitStatus = FTC_ResponseStatus.FTC_RS_FILE_CRC_ERROR;
        line.CommitCrc = RDM.Misc.Scramble(0x29B1);
        UpdateTask upload = new(device, "123456789"u8.ToArray());
        FTC_Upload session = upload.Target.CreateUploadSession(upload, UploadMode.ASYNC);

        _ = directory.StartSession(session);

        Assert.True(await session.UploadComplete.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Download_fails_when_the_file_crc_of_the_device_does_not_match_the_data()
    {
        var (device, directory, line) = DeviceWithSlot(FTC_Responder_Capabilities.Accept_Download);
        // The download finds the line above the directory.
        directory.Parent = device;
        line.BlockSize = 16;
        line.DeviceFile = "123456789"u8.ToArray();
        // The CRC of "123456789" is 0x29B1.
        line.DeviceFileCrc = 0x1234;
        var download = CObject.Create<FTC_Download>(new UpdateTask(device, []), new BinaryWriter(new MemoryStream()), true);

        Exception e = await Assert.ThrowsAsync<Exception>(() => directory.StartSession(download));
        Assert.Contains("CRC mismatch", e.InnerException!.Message);
    }

    /// <summary>A device with one file slot and the recording line.</summary>
    static (Device, FTC_Directory, RecordingLine) DeviceWithSlot(FTC_Responder_Capabilities capabilities)
    {
        Device device = CObject.Create<Device>();
        device.RdmUid = new RdmUid("08A4:01340001");
        FTC_Directory directory = CObject.Create<FTC_Directory>();
        directory.Entries.Add(new FileSlot(1, "FIRMWARE", "bin", capabilities));
        device.AddProperty("FTCDirectory", directory);
        return (device, directory, device.AddComponent<RecordingLine>());
    }

    [Fact]
    public async Task Discovery_requests_the_description_of_every_personality()
    {
        Device device = CObject.Create<Device>();
        device.RdmUid = new RdmUid("08A4:01340001");
        RecordingLine line = device.AddComponent<RecordingLine>();
        line.DiscoveryParameters = new HashSet<ParameterId>();
        line.PersonalityCount = 3;

        await new GenericParameterDiscovery().Discover(line);

        // Three personalities: descriptions 1, 2 and 3 are asked for.
        Assert.Equal([1, 2, 3], line.Requests.Where(r => r.Pid == ParameterId.DMX_PERSONALITY_DESCRIPTION).Select(r => Convert.ToInt32(r.GetProperty(0).Value)));
    }

    /// <summary>
    /// Answers GET FTC_INITIATE with "no session" and keeps the SET FTC_INITIATE. Without a BlockSize it stops the
    /// session there; with one it accepts the transfer, acknowledges each uploaded block, serves DeviceFile as one
    /// download packet with DeviceFileCrc as its file CRC, and stops the session at the commit unless a CommitStatus
    /// is set, which it answers with CommitCrc.
    /// Other requests are recorded and answered with an empty reply, PersonalityCount for DMX_PERSONALITY.
    /// </summary>
    public class RecordingLine : CComponent, IRDMDeviceLine
    {
        public PDSection? SetInitiate;
        public byte BlockSize;
        public byte[] DeviceFile = [];
        public uint DeviceFileCrc;
        public FTC_ResponseStatus? CommitStatus;
        public ushort CommitCrc;
        public byte PersonalityCount;
        public List<PDSection> Requests = [];
        private readonly Subject<IRDMPacket> responses = new();
        private byte transactionNumber;

        public Task<PDSection> RDMRequest(PDSection rdmRequest, uint timeOut = 2500, uint retries = 3, CancellationToken c = default)
        {
            PDSection response = rdmRequest.PIDDefinition.Create(CommandClassHelper.ToResponseClass(rdmRequest.CommandClass));
            switch (rdmRequest.Pid, rdmRequest.CommandClass)
            {
                case (ParameterId.FTC_INITIATE, RDMCommandClass.GET):
                    return Task.FromResult(response);
                case (ParameterId.FTC_INITIATE, RDMCommandClass.SET) when BlockSize > 0:
                    SetInitiate = rdmRequest;
                    bool download = ((FTC_TransferFlags)rdmRequest["TransferFlags"]!).HasFlag(FTC_TransferFlags.FTC_TF_DOWNLOAD);
                    response["ResponseStatus"] = download ? FTC_ResponseStatus.FTC_RS_INITOK_DL : FTC_ResponseStatus.FTC_RS_INITOK_UL;
                    response["SessionId"] = rdmRequest["SessionId"];
                    response["FileId"] = rdmRequest["FileId"];
                    response["TransferBlockSize"] = BlockSize;
                    response["InterPacketDelayTime"] = (ushort)1;
                    return Task.FromResult(response);
                case (ParameterId.FTC_TRANSFER_DOWNLOAD, RDMCommandClass.GET):
                    bool fileCrc = (FTC_DownloadCommand)rdmRequest["Command"]! == FTC_DownloadCommand.FTC_TD_GET_FILE_CRC;
                    response["ResponseStatus"] = fileCrc ? FTC_ResponseStatus.FTC_RS_DOWNLOAD_FILE_CRC : FTC_ResponseStatus.FTC_RS_TRANSFER_COMPLETE;
                    response["ResponseData"] = DeviceFileCrc;
                    response["Data"] = new ByteData(DeviceFile);
                    response["PacketCRC"] = response.CalculateCRC();
                    return Task.FromResult(response);
                case (ParameterId.FTC_COMMIT, _) when CommitStatus != null:
                    response["ResponseStatus"] = CommitStatus;
                    response["CalculatedFileCRC"] = CommitCrc;
                    return Task.FromResult(response);
            }
            if (rdmRequest.Pid == ParameterId.FTC_INITIATE)
                SetInitiate = rdmRequest;
            throw new OperationCanceledException();
        }

        public IRDMPacket Send(PDSection pd, bool dropPacket = false)
        {
            var request = new RdmPacket { TransactionNumber = transactionNumber++, CommandClass = pd.CommandClass, ParameterId = pd.Pid, PDSection = pd };
            PDSection ack = pd.PIDDefinition.CreateSetResponse();
            uint end = (uint)pd["DataOffset"]! + (uint)((ByteData)pd["FileData"]!).Data.Length;
            ack["DataOffset"] = end;
            ack["ResponseStatus"] = end == (uint)SetInitiate!["FileSize"]! ? FTC_ResponseStatus.FTC_RS_TRANSFER_COMPLETE : FTC_ResponseStatus.FTC_RS_STATUSOK;
            // Answered from another thread, once the session has stored the request.
            Task.Run(() => responses.OnNext(new RdmPacket { TransactionNumber = request.TransactionNumber, CommandClass = RDMCommandClass.SET_RESPONSE, ParameterId = pd.Pid, PDSection = ack }));
            return request;
        }

        public Task<PDSection> RDMRequest(PDSection rdmRequest, CancellationToken c = default)
        {
            Requests.Add(rdmRequest);
            PDSection response = rdmRequest.PIDDefinition.CreateGetResponse();
            if (rdmRequest.Pid == ParameterId.DMX_PERSONALITY)
                response["PersonalityCount"] = PersonalityCount;
            return Task.FromResult(response);
        }

        public DateTime LastSeen { get; set; }
        public IObservable<IRDMPacket> ResponsePacketStream => responses;
        public uint InterPacketDelay { get; set; }
        public void RequestDelay(uint ms) => throw new NotSupportedException();
        public IRDMPacket QueuedSend(PDSection pd) => throw new NotSupportedException();
        public Task<T> RDMRequest<T>(PDSection rdmRequest, uint timeOut = 2500, uint retries = 3, CancellationToken c = default) where T : PDSection => throw new NotSupportedException();
        public Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan timeOut, CancellationToken c = default) => throw new NotSupportedException();
        public Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default) => throw new NotSupportedException();
        public Task RDMRequestUntilFailure(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default) => throw new NotSupportedException();
        public ISet<ParameterId> SupportedParameters => throw new NotSupportedException();
        public ISet<ParameterId> DiscoveryParameters { get; set; } = null!;
    }
}
