/*
 * Reads one file from a device slot into a writer and checks it against the device's own checksum.
 * RunImpl checks download permission and may put a two-byte key into a 16-byte header. It then
 * initiates the transfer, copies the session values into Parameters, waits the initial delay and
 * pulls blocks until the device reports completion. Finally it asks for the file CRC and compares
 * it with one computed over the whole target stream. CalculateKeySeed relies on EnsureProperty,
 * which fetches serial number and lamp hours from the device when they are not yet present.
 */
using Core;
using Core.Ext;
using Core.Net.Misc;
using Metalama.Patterns.Memoization;
using RDM.DeviceComponents.FTC;
using RDM.Ext;
using RDM.PID;

namespace RDM.FTC;

public class FTC_Download : FTC_Session
{
    public FileSlot Source;
    public BinaryWriter Target;
    public bool TestMode;

    protected IRDMDeviceLine deviceLine;

    protected IRDMDevice device;

    public FTC_Download(UpdateTask ut, BinaryWriter target, bool testMode) : base(ut)
    {
        Target = target;
        Source = ut.Target;
        TestMode = testMode;
        deviceLine = Source.FTCDirectory.Device;
        device = (IRDMDevice)deviceLine.BaseObject;
    }

    [Memoize]
    protected IRDMUniverse Universe => device.FindParent<IRDMUniverse>();

    /// <summary>
    /// Returns the device's uint property. When it is absent, this sends a GET for the given PID,
    /// maps the reply onto the device and reads the property again. It throws up front if the
    /// device line does not list the PID as supported.
    /// </summary>
    protected async Task<IProperty> EnsureProperty(ParameterId pid, string propertyName, CancellationToken c = default)
    {
        var property = device.GetProperty<uint>(propertyName);

        if (property is not null) return property;

        Log.Warning($"Property {propertyName} missing on device. Try to retrieve.", Device.RdmUid.ToString());

        if (!deviceLine.SupportedParameters.Contains(pid))
            throw new Exception($"Device {device.Name} does not support PID {pid}.");

        var request = PIDDefinition.Get(pid).CreateGetRequest();

        var response = await deviceLine.RDMRequest(request, c);

        PDMapper.MapFrom(device, response);

        return device.GetProperty<uint>(propertyName)!;
    }

    protected async Task<ushort> CalculateKeySeed(CancellationToken c = default)
    {
        var serial = await EnsureProperty(ParameterId.SERIAL_NUMBER, "SerialNumber", c);
        var hours = await EnsureProperty(ParameterId.LAMP_HOURS, "LampHours", c);

        if (serial is null || hours is null) throw new Exception("Could not calculate key seed for download. Serial or hours property not found.");

        // Example: serial 1000, lamp hours 20 and file id 3 give 1023, whose four bytes from
        // BitConverter are fed to CRC16 to produce the 16-bit key.
        var keySeed = (uint)serial.Value! + (uint)hours.Value! + Source.FileId;
        
        return CRC16.Calculate(BitConverter.GetBytes(keySeed));
    }

    protected override async Task RunImpl(IProgress<float>? progress = null, CancellationToken c = default)
    {
        (Source.Capabilities.HasFlag(FTC_Responder_Capabilities.Accept_Download) ||
         Source.FTCDirectory.OverridePermissions).ThrowIfFalse($"Slot {Source.FullName} does not support Download.");

        var header = new byte[16];

        // Authentication is attempted when the slot asks for a download key or the directory
        // forces it. A failure is logged and the download continues with a header that carries no
        // key.
        if (Source.Capabilities.HasFlag(FTC_Responder_Capabilities.DownloadKey) || Source.FTCDirectory.EnforceAuthentication)
        {
            //Calculate key and set to header
            try
            {
                var key = await CalculateKeySeed(c);

                var keyBytes = NetConverter.ToBytes(key);

                header[0] = keyBytes[0];
                header[1] = keyBytes[1];

                Log.Write($"Authentication enabled for download mode using key {key}. Calculated from serial {(uint)device["SerialNumber"]!}, hours {(uint)device["LampHours"]!} and fileid {Source.FileId}.", Device.RdmUid.ToString());
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to calculate key seed for download: {ex.Message}. Trying without key seed.", Device.RdmUid.ToString());
            }
        }

        using var headerReader = new BinaryReader(new MemoryStream(header));

        var initiateResult = await this.SetInitiate(headerReader, FTC_TransferFlags.FTC_TF_DOWNLOAD, Source.FileId, c);

        Parameters.Assign(initiateResult);

        // Sets the line's InterPacketDelay from the initiate reply before any block is requested.
        FTCDirectory.Device.InterPacketDelay = Parameters.InterPacketDelayTime;

        Log.Write($"Waiting InitialDelayTime: {Parameters.InitialDelayTime}ms.", Device.RdmUid.ToString());

        await Task.Delay((int)Parameters.InitialDelayTime, c);

        uint offset = 0;

        FTC_ResponseStatus rs;

        // Do-while, so at least one block is always requested, and each block's data is appended
        // to Target even in the response that signals completion. CurrentOffset is the running
        // byte total: blocks of 200, 200 and 50 bytes leave it at 450.
        do
        {
            var transfer = await this.Transfer_Download(Parameters.SessionId, 3, c);

            rs = (FTC_ResponseStatus)transfer["ResponseStatus"]!;

            var data = (ByteData)transfer["Data"]!;

            Target.Write(data.Data);

            offset += (uint)data.Data.Length;

            Parameters.CurrentOffset = offset;
        } while (rs != FTC_ResponseStatus.FTC_RS_TRANSFER_COMPLETE);

        Log.Write($"Successfully received: {Target.BaseStream.Length} bytes.", Device.RdmUid.ToString());

        var receiveCrc = await this.FTC_Download_GrantTime(Parameters.SessionId, FTC_DownloadCommand.FTC_TD_GET_FILE_CRC, c);

        rs = (FTC_ResponseStatus)receiveCrc["ResponseStatus"]!;

        var crcReceive = (uint)receiveCrc["ResponseData"]!;

        (rs == FTC_ResponseStatus.FTC_RS_DOWNLOAD_FILE_CRC).ThrowIfFalse($"Response status {rs} unexpected.");

        // The CRC is taken over the entire stream from position 0, so Target must hold only this
        // file. Disposing the reader at method end also disposes Target's stream.
        Target.BaseStream.Seek(0, SeekOrigin.Begin);

        using var reader = new BinaryReader(Target.BaseStream);

        var crcCalc = reader.CalculateCRC();

        Log.Write($"Received crc: {crcReceive}. Calculated crc: {crcCalc}", Device.RdmUid.ToString());

        (crcReceive == crcCalc).ThrowIfFalse($"CRC mismatch. Received crc: {crcReceive}. Calculated crc: {crcCalc}.");
    }
}
