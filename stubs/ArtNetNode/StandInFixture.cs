// Stand-in for an RDM fixture behind a real Art-Net node: answers the RDM GET/SET requests LanteTra
// sends (device info, label, DMX address, personality, identify, factory defaults, serial number,
// the settings of the properties grid) and takes a firmware upload over the file-transfer (FTC)
// PIDs, after which it reports the next software version.
using System.Buffers.Binary;
using System.Text;
using CalraNo.telrebex.RDM;
using CalraNo.telrebex.RDM.Ftc;

namespace ArtNetNode;

internal sealed class StandInFixture(RdmUid uid, string label, ushort startAddress, string softwareVersion, (string Name, ushort Slots)[] personalities)
{
    /// <summary>
    /// The manufacturer-specific serial-number PID the app reads (4 bytes, big-endian).
    /// </summary>
    private const RdmParameterId SerialNumber = (RdmParameterId)0x846D;

    /// <summary>
    /// One-byte settings the properties grid reads and writes, with their factory values.
    /// </summary>
    private static readonly Dictionary<RdmParameterId, byte> DefaultSettings = new()
    {
        [RdmParameterId.CURVE] = 1,
        [RdmParameterId.DISPLAY_INVERT] = 0,
        [RdmParameterId.FAN_MODE] = 0,
        [RdmParameterId.SIGNAL_FAIL] = 0,
    };

    private readonly string _factoryLabel = label;
    private readonly ushort _factoryStartAddress = startAddress;
    private string _label = label;
    private ushort _startAddress = startAddress;
    private byte _personality = 1;
    private bool _identify;
    private readonly Dictionary<RdmParameterId, byte> _settings = new(DefaultSettings);
    // Version "Vmajor.minor.patch" is also the software version id 0x00MMmmpp.
    private uint _versionId = ParseVersion(softwareVersion);

    // The running upload: session, announced size and file CRC, received data.
    private byte _session;
    private ushort _fileCrc;
    private byte[] _file = [];
    private int _received;

    public RdmUid Uid { get; } = uid;

    public (RdmResponseType, byte[]) Get(RdmParameterId pid, byte[] data)
    {
        switch (pid)
        {
            case RdmParameterId.SUPPORTED_PARAMETERS:
                RdmParameterId[] supported = [RdmParameterId.DEVICE_LABEL, RdmParameterId.DMX_PERSONALITY, RdmParameterId.DMX_PERSONALITY_DESCRIPTION,
                    RdmParameterId.FACTORY_DEFAULTS, SerialNumber, RdmParameterId.FTC_INITIATE, RdmParameterId.FTC_TRANSFER_UPLOAD,
                    RdmParameterId.FTC_COMMIT, RdmParameterId.FTC_CANCEL, .. _settings.Keys];
                return Ack(supported.SelectMany(p => new[] { (byte)((ushort)p >> 8), (byte)p }).ToArray());
            case RdmParameterId.DEVICE_INFO:
                // Bytes left unwritten stay 0, so in this stub the fixture reports no sub-devices
                // and no sensors. Its model id is the upper half of the UID's device id, e.g.
                // 0x0134 for 0x0134_0001. An E1.20 device reports its own model id and its own
                // sub-device and sensor counts.
                byte[] info = new byte[RdmDeviceInfo.ParameterDataLength];
                info[0] = 1;
                BinaryPrimitives.WriteUInt16BigEndian(info.AsSpan(2), (ushort)(Uid.DeviceId >> 16));
                BinaryPrimitives.WriteUInt16BigEndian(info.AsSpan(4), (ushort)RdmProductCategory.Fixture);
                BinaryPrimitives.WriteUInt32BigEndian(info.AsSpan(6), _versionId);
                BinaryPrimitives.WriteUInt16BigEndian(info.AsSpan(10), personalities[_personality - 1].Slots);
                info[12] = _personality;
                info[13] = (byte)personalities.Length;
                BinaryPrimitives.WriteUInt16BigEndian(info.AsSpan(14), _startAddress);
                return Ack(info);
            case RdmParameterId.DEVICE_LABEL:
                return Ack(Encoding.ASCII.GetBytes(_label));
            case RdmParameterId.SOFTWARE_VERSION_LABEL:
                return Ack(Encoding.ASCII.GetBytes($"V{_versionId >> 16}.{(byte)(_versionId >> 8)}.{(byte)_versionId}"));
            case RdmParameterId.DMX_START_ADDRESS:
                return Ack([(byte)(_startAddress >> 8), (byte)_startAddress]);
            case RdmParameterId.DMX_PERSONALITY:
                return Ack([_personality, (byte)personalities.Length]);
            case RdmParameterId.DMX_PERSONALITY_DESCRIPTION when data.Length == 1 && data[0] >= 1 && data[0] <= personalities.Length:
                (string name, ushort slots) = personalities[data[0] - 1];
                return Ack([data[0], (byte)(slots >> 8), (byte)slots, .. Encoding.ASCII.GetBytes(name)]);
            case RdmParameterId.DMX_PERSONALITY_DESCRIPTION:
                return Nack(RdmNackReason.DataOutOfRange);
            case RdmParameterId.IDENTIFY_DEVICE:
                return Ack([_identify ? (byte)1 : (byte)0]);
            case SerialNumber or RdmParameterId.SERIAL_NUMBER:
                return Ack([(byte)(Uid.DeviceId >> 24), (byte)(Uid.DeviceId >> 16), (byte)(Uid.DeviceId >> 8), (byte)Uid.DeviceId]);
            // A GET of FACTORY_DEFAULTS also falls through to here and gets an UnknownPid NACK in
            // this stub, even though SUPPORTED_PARAMETERS lists it. An E1.20 device answers that
            // GET with one byte telling whether its factory defaults are in place.
            default:
                return _settings.TryGetValue(pid, out byte value) ? Ack([value]) : Nack(RdmNackReason.UnknownPid);
        }
    }

    public (RdmResponseType, byte[]) Set(RdmParameterId pid, byte[] data)
    {
        switch (pid)
        {
            case RdmParameterId.DEVICE_LABEL when data.Length <= 32:
                _label = Encoding.ASCII.GetString(data);
                return Ack([]);
            case RdmParameterId.DMX_START_ADDRESS when data.Length == 2:
                ushort address = BinaryPrimitives.ReadUInt16BigEndian(data);
                if (address is < 1 or > 512) return Nack(RdmNackReason.DataOutOfRange);
                _startAddress = address;
                return Ack([]);
            case RdmParameterId.DMX_PERSONALITY when data.Length == 1:
                if (data[0] < 1 || data[0] > personalities.Length) return Nack(RdmNackReason.DataOutOfRange);
                _personality = data[0];
                return Ack([]);
            case RdmParameterId.IDENTIFY_DEVICE when data.Length == 1:
                _identify = data[0] != 0;
                return Ack([]);
            // This stub accepts any parameter data length here, while E1.20 defines the
            // FACTORY_DEFAULTS SET with no parameter data.
            case RdmParameterId.FACTORY_DEFAULTS:
                (_label, _startAddress, _personality, _identify) = (_factoryLabel, _factoryStartAddress, 1, false);
                foreach (var setting in DefaultSettings) _settings[setting.Key] = setting.Value;
                return Ack([]);
            case RdmParameterId.FTC_CANCEL when data.Length == 1:
                _session = 0;
                return Ack([(byte)FtcResponseStatus.StatusOk, 0, 0, 0, 0]);
            case RdmParameterId.FTC_INITIATE when data.Length == 30:
                return Ack(Initiate(data));
            case RdmParameterId.FTC_TRANSFER_UPLOAD when data.Length >= 7:
                return Ack(Transfer(data));
            case RdmParameterId.FTC_COMMIT when data.Length == 3:
                return Ack(Commit(data));
            case RdmParameterId.DEVICE_LABEL or RdmParameterId.DMX_START_ADDRESS or RdmParameterId.DMX_PERSONALITY
                or RdmParameterId.IDENTIFY_DEVICE or RdmParameterId.FTC_CANCEL or RdmParameterId.FTC_INITIATE
                or RdmParameterId.FTC_TRANSFER_UPLOAD or RdmParameterId.FTC_COMMIT:
                return Nack(RdmNackReason.FormatError);
            default:
                if (!_settings.ContainsKey(pid)) return Nack(RdmNackReason.UnknownPid);
                if (data.Length != 1) return Nack(RdmNackReason.FormatError);
                _settings[pid] = data[0];
                return Ack([]);
        }
    }

    /// <summary>
    /// Opens a session for the announced file: status, data, session, file id, FTC version, size,
    /// capabilities, offset, block size and the delay fields (all 0 here), as FtcInitiateResponse reads them.
    /// </summary>
    private byte[] Initiate(byte[] request)
    {
        FtcResponseStatus status = FtcResponseStatus.InitOkUpload;
        uint size = BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(6));
        if (!PacketCrcOk(request, out _)) status = FtcResponseStatus.PacketCrcError;
        else if (size == 0) status = FtcResponseStatus.FileSizeError;
        else (_session, _fileCrc, _file, _received) = (request[0], BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(26)), new byte[size], 0);

        byte[] response = new byte[38];
        response[0] = (byte)status;
        response[5] = request[0];
        response[6] = request[1];
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(7), FtcConstants.FtcVersion);
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(9), size);
        response[21] = FtcConstants.MaxTransferBlockSize;
        return response;
    }

    /// <summary>
    /// Takes the block at the next expected offset and replies with the offset it wants next;
    /// the last block is answered with TransferComplete.
    /// </summary>
    private byte[] Transfer(byte[] request)
    {
        uint offset = BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(1));
        int length = request.Length - 7;
        FtcResponseStatus status;
        bool crcOk = PacketCrcOk(request, out uint crcs);
        if (_session == 0 || request[0] != _session) status = FtcResponseStatus.SessionIdMismatch;
        else if (!crcOk) status = FtcResponseStatus.PacketCrcError;
        else if (offset != _received || offset + length > _file.Length) status = FtcResponseStatus.OffsetError;
        else
        {
            request.AsSpan(5, length).CopyTo(_file.AsSpan(_received));
            _received += length;
            status = _received == _file.Length ? FtcResponseStatus.TransferComplete : FtcResponseStatus.StatusOk;
        }

        byte[] response = new byte[9];
        response[0] = (byte)status;
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(1), crcOk ? 0 : crcs);
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(5), (uint)_received);
        return response;
    }

    /// <summary>
    /// Checks the whole file against the CRC announced at initiate and installs it: the fixture
    /// then reports the next patch version (in test mode nothing is installed).
    /// </summary>
    private byte[] Commit(byte[] request)
    {
        ushort crc = CRC16.Calculate(_file.AsSpan(0, _received));
        FtcTransferFlags flags = (FtcTransferFlags)BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(1));
        FtcResponseStatus status = _session == 0 || request[0] != _session ? FtcResponseStatus.SessionIdMismatch
            : _received != _file.Length || crc != _fileCrc ? FtcResponseStatus.FileCrcError
            : FtcResponseStatus.StatusOk;
        if (status == FtcResponseStatus.StatusOk)
        {
            _session = 0;
            if (!flags.HasFlag(FtcTransferFlags.TestMode)) _versionId++;
        }

        byte[] response = new byte[15];
        response[0] = (byte)status;
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(5), (ushort)flags);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(7), crc);
        Uid.WriteTo(response.AsSpan(9));
        return response;
    }

    /// <summary>
    /// The last two bytes are the CRC16 of everything before them; on a mismatch the received and
    /// calculated CRCs are packed as FtcUploadOperation reports them.
    /// </summary>
    private static bool PacketCrcOk(byte[] request, out uint crcs)
    {
        ushort received = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(request.Length - 2));
        ushort calculated = CRC16.Calculate(request.AsSpan(0, request.Length - 2));
        crcs = (uint)received << 16 | calculated;
        return received == calculated;
    }

    private static uint ParseVersion(string version)
    {
        uint[] parts = version.TrimStart('V').Split('.').Select(uint.Parse).ToArray();
        return parts[0] << 16 | parts[1] << 8 | parts[2];
    }

    private static (RdmResponseType, byte[]) Ack(byte[] data) => (RdmResponseType.Ack, data);

    private static (RdmResponseType, byte[]) Nack(RdmNackReason reason) => (RdmResponseType.NackReason, [(byte)((ushort)reason >> 8), (byte)reason]);
}
