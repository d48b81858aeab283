using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Versioning;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using CalraNo.solmelor.Imaging;
using CalraNo.solmelor.Models;
using CalraNo.solmelor.Platform;
using CalraNo.solmelor.Protocol;
using CalraNo.solmelor.Simulation;
using CalraNo.solmelor.Transport;

namespace CalraNo.solmelor;

/// <summary>
/// Client for the communication interface of the IP Tester.
/// </summary>
public sealed class IpTesterClient : IDisposable {

    // =====================  private members  ========================================

    private const int PresetPayloadLength = ProtocolConstants.PresetNameLength + 1 /*mode*/ + 16 /*pressure*/ + 16 /*vacuum*/
        + ProtocolConstants.ExecutionInfoLength;

    internal const int PollingReadTimeoutMs = 100;

    private readonly IpTesterConnectionOptions _options;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _gate = new( 1, 1 );

    private IIpTesterTransport? _port;
    private byte _transactionId;
    private bool _disposed;

    /// <summary>
    /// Returns the number of stored presets.
    /// </summary>
    public async Task<byte> GetPresetCountAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.PresetGetCount, default, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, 1 );
        return response.Payload.Span[0];
    }

    /// <summary>
    /// Returns the preset with the specified preset ID.
    /// </summary>
    public async Task<Preset> GetPresetAsync( byte presetId, CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.PresetGet, new byte[] { presetId }, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, PresetPayloadLength );
        var reader = new PayloadReader( response.Payload.Span );
        return ReadPreset( ref reader );
    }

    /// <summary>
    /// Deletes the preset with the specified preset ID.
    /// </summary>
    public Task<ReceiveStatus> DeletePresetAsync( byte presetId, CancellationToken cancellationToken = default )
        => SendForReceiveStatusAsync( CommandId.PresetDelete, new byte[] { presetId }, cancellationToken );

    /// <summary>
    /// Adds a preset.
    /// </summary>
    /// <returns>The status; <see cref="ReceiveStatus.MemoryFull"/> if no preset slot is available.</returns>
    public Task<ReceiveStatus> AddPresetAsync( Preset preset, CancellationToken cancellationToken = default ) {
        ArgumentNullException.ThrowIfNull( preset );
        var buffer = new byte[PresetPayloadLength];
        var writer = new PayloadWriter( buffer );
        WritePreset( ref writer, preset );
        return SendForReceiveStatusAsync( CommandId.PresetAdd, buffer, cancellationToken );
    }

    /// <summary>
    /// Overwrites the preset with the specified preset ID.
    /// </summary>
    public Task<ReceiveStatus> EditPresetAsync( byte presetId, Preset preset, CancellationToken cancellationToken = default ) {
        ArgumentNullException.ThrowIfNull( preset );
        var buffer = new byte[1 + PresetPayloadLength];
        var writer = new PayloadWriter( buffer );
        writer.WriteByte( presetId );
        WritePreset( ref writer, preset );
        return SendForReceiveStatusAsync( CommandId.PresetEdit, buffer, cancellationToken );
    }

    /// <summary>
    /// Applies the preset with the specified preset ID (selects it and aborts any running test).
    /// </summary>
    public Task<ReceiveStatus> ApplyPresetAsync( byte presetId, CancellationToken cancellationToken = default )
        => SendForReceiveStatusAsync( CommandId.PresetApply, new byte[] { presetId }, cancellationToken );

    /// <summary>
    /// Returns the pressure test parameters.
    /// </summary>
    public async Task<PressureParameters> GetPressureParametersAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.ParametersPressureGet, default, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, 16 );
        var reader = new PayloadReader( response.Payload.Span );
        return new PressureParameters( reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() );
    }

    /// <summary>
    /// Sets the pressure test parameters.
    /// </summary>
    public Task<ReceiveStatus> SetPressureParametersAsync( PressureParameters parameters, CancellationToken cancellationToken = default ) {
        ArgumentNullException.ThrowIfNull( parameters );
        var buffer = new byte[16];
        var writer = new PayloadWriter( buffer );
        writer.WriteSingle( parameters.TargetValuePa );
        writer.WriteSingle( parameters.MaxLeakagePa );
        writer.WriteSingle( parameters.HoldTimeSeconds );
        writer.WriteSingle( parameters.TimeoutSeconds );
        return SendForReceiveStatusAsync( CommandId.ParametersPressureSet, buffer, cancellationToken );
    }

    /// <summary>
    /// Returns the vacuum test parameters.
    /// </summary>
    public async Task<VacuumParameters> GetVacuumParametersAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.ParametersVacuumGet, default, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, 16 );
        var reader = new PayloadReader( response.Payload.Span );
        return new VacuumParameters( reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() );
    }

    /// <summary>
    /// Sets the vacuum test parameters.
    /// </summary>
    public Task<ReceiveStatus> SetVacuumParametersAsync( VacuumParameters parameters, CancellationToken cancellationToken = default ) {
        ArgumentNullException.ThrowIfNull( parameters );
        var buffer = new byte[16];
        var writer = new PayloadWriter( buffer );
        writer.WriteSingle( parameters.TargetValuePa );
        writer.WriteSingle( parameters.MaxLeakagePa );
        writer.WriteSingle( parameters.HoldTimeSeconds );
        writer.WriteSingle( parameters.TimeoutSeconds );
        return SendForReceiveStatusAsync( CommandId.ParametersVacuumSet, buffer, cancellationToken );
    }

    /// <summary>
    /// Starts a test in the specified mode, optionally naming the result.
    /// </summary>
    public Task<ReceiveStatus> StartTestAsync( TestMode mode, string? fileName = null, CancellationToken cancellationToken = default ) {
        // The file name takes a fixed 64-byte field. A null name is still written into that field.
        var buffer = new byte[1 + ProtocolConstants.TestFileNameLength];
        var writer = new PayloadWriter( buffer );
        writer.WriteByte( (byte) mode );
        writer.WriteAsciiField( fileName, ProtocolConstants.TestFileNameLength );
        return SendForReceiveStatusAsync( CommandId.ControlStart, buffer, cancellationToken );
    }

    /// <summary>
    /// Stops the running test.
    /// </summary>
    public Task<ReceiveStatus> StopTestAsync( CancellationToken cancellationToken = default )
        => SendForReceiveStatusAsync( CommandId.ControlStop, default, cancellationToken );

    /// <summary>
    /// Returns the current device status snapshot.
    /// </summary>
    public async Task<DeviceStatusSnapshot> GetStatusAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.ControlStatusGet, default, cancellationToken ).ConfigureAwait( false );
        // The status reply is 11 bytes: a state byte, two 4-byte floats and a 16-bit value.
        EnsurePayloadLength( response, 11 );
        var reader = new PayloadReader( response.Payload.Span );
        return new DeviceStatusSnapshot(
            (DeviceStatus) reader.ReadByte(),
            reader.ReadSingle(),
            reader.ReadSingle(),
            reader.ReadUInt16() );
    }

    /// <summary>
    /// Injects keypad presses into the device to simulate operator input.
    /// </summary>
    public Task<ReceiveStatus> PressButtonAsync( ControlButton button, CancellationToken cancellationToken = default )
        => SendForReceiveStatusAsync( CommandId.ControlPressButton, new byte[] { (byte) button }, cancellationToken );

    /// <summary>
    /// Captures the current display content (takes a screenshot).
    /// </summary>
    public async Task<ScreenshotInfo> TakeScreenshotAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.ControlTakeScreenshot, default, cancellationToken ).ConfigureAwait( false );
        // The capture reply is 9 bytes: status, 16-bit width and height, and a 32-bit encoded
        // length.
        EnsurePayloadLength( response, 9 );
        var reader = new PayloadReader( response.Payload.Span );
        return new ScreenshotInfo(
            (ReceiveStatus) reader.ReadByte(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt32() );
    }

    /// <summary>
    /// Reads the encoded screenshot data of the most recently captured screenshot in chunks.
    /// </summary>
    /// <param name="byteOffset">Byte offset within the encoded image.</param>
    /// <param name="requestedByteCount">Requested chunk size (max. 1024 bytes).</param>
    public async Task<ScreenshotChunk> GetScreenshotChunkAsync( uint byteOffset, ushort requestedByteCount = ProtocolConstants.MaxScreenshotChunkBytes, CancellationToken cancellationToken = default ) {
        // Requests are limited to 1 to 1024 bytes per chunk.
        ArgumentOutOfRangeException.ThrowIfZero( requestedByteCount );
        ArgumentOutOfRangeException.ThrowIfGreaterThan( requestedByteCount, ProtocolConstants.MaxScreenshotChunkBytes );

        var buffer = new byte[6];
        var writer = new PayloadWriter( buffer );
        writer.WriteUInt32( byteOffset );
        writer.WriteUInt16( requestedByteCount );

        var response = await SendCommandAsync( CommandId.ControlGetScreenshot, buffer, cancellationToken ).ConfigureAwait( false );
        // A chunk response needs at least a status byte and a 2-byte count; the data that follows
        // may be empty.
        if (response.PayloadLength < 1 + 2) {
            throw new IpTesterProtocolException( $"The screenshot response is too short: {response.PayloadLength} bytes received, at least 3 expected." );
        }

        var reader = new PayloadReader( response.Payload.Span );
        var status = (ReceiveStatus) reader.ReadByte();
        var returnedByteCount = reader.ReadUInt16();
        // The announced count must match the bytes actually present. A shorter or longer tail is
        // rejected rather than truncated.
        if (reader.Remaining != returnedByteCount) {
            throw new IpTesterProtocolException( $"Returned byte count mismatch: {returnedByteCount} announced, {reader.Remaining} received." );
        }
        return new ScreenshotChunk( status, reader.ReadBytes( returnedByteCount ) );
    }

    /// <summary>
    /// Triggers the device's "connect" screen.
    /// </summary>
    public async Task ShowConnectScreenAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.ControlShowConnectScreen, default, cancellationToken ).ConfigureAwait( false );
        // This command must return an empty payload; anything else is a protocol error.
        EnsurePayloadLength( response, 0 );
    }

    /// <summary>
    /// Returns the number of stored test results.
    /// </summary>
    public async Task<byte> GetResultCountAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.ResultGetCount, default, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, 1 );
        return response.Payload.Span[0];
    }

    /// <summary>
    /// Returns metadata of the result with the specified result ID.
    /// </summary>
    public async Task<TestResultInfo> GetResultInfoAsync( byte resultId, CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.ResultGetInfo, new byte[] { resultId }, cancellationToken ).ConfigureAwait( false );
        // The result info is 68 bytes: a 64-byte name, result and mode bytes, and a 16-bit sample
        // count.
        EnsurePayloadLength( response, 68 );
        var reader = new PayloadReader( response.Payload.Span );
        return new TestResultInfo(
            reader.ReadAsciiField( ProtocolConstants.ResultNameLength ),
            (TestResult) reader.ReadByte(),
            (TestMode) reader.ReadByte(),
            reader.ReadUInt16() );
    }

    /// <summary>
    /// Reads measurement data of a stored result in chunks.
    /// </summary>
    public async Task<IReadOnlyList<MeasurementSample>> GetResultDataAsync(
        byte resultId, ushort sampleOffset = 0, ushort requestedSampleCount = ProtocolConstants.MaxResultSampleChunk, CancellationToken cancellationToken = default ) {
        // Requests are limited to 1 to 1024 samples per block.
        ArgumentOutOfRangeException.ThrowIfZero( requestedSampleCount );
        ArgumentOutOfRangeException.ThrowIfGreaterThan( requestedSampleCount, ProtocolConstants.MaxResultSampleChunk );

        var buffer = new byte[5];
        var writer = new PayloadWriter( buffer );
        writer.WriteByte( resultId );
        writer.WriteUInt16( sampleOffset );
        writer.WriteUInt16( requestedSampleCount );

        var response = await SendCommandAsync( CommandId.ResultGetData, buffer, cancellationToken ).ConfigureAwait( false );
        if (response.PayloadLength < 2) {
            throw new IpTesterProtocolException( $"The result data response is too short: {response.PayloadLength} bytes received, at least 2 expected." );
        }
        var reader = new PayloadReader( response.Payload.Span );
        var returnedSampleCount = reader.ReadUInt16();
        // Each sample is two 4-byte floats after a 2-byte count. For example, 100 samples need 2 +
        // 100 × 8 = 802 bytes.
        var expected = 2 + returnedSampleCount * 2 * sizeof( float );
        if (response.PayloadLength != expected) {
            throw new IpTesterProtocolException( $"Unexpected result data length: {expected} bytes expected for {returnedSampleCount} samples, {response.PayloadLength} bytes received." );
        }

        // The payload holds all first values as one block, then all second values, not interleaved
        // pairs. The first loop therefore has to finish before the pairs are built.
        var pressures = new float[returnedSampleCount];
        for (var i = 0; i < returnedSampleCount; i++) {
            pressures[i] = reader.ReadSingle();
        }
        var samples = new MeasurementSample[returnedSampleCount];
        for (var i = 0; i < returnedSampleCount; i++) {
            samples[i] = new MeasurementSample( pressures[i], reader.ReadSingle() );
        }
        return samples;
    }

    /// <summary>
    /// Deletes the result with the specified result ID.
    /// </summary>
    public Task<ReceiveStatus> DeleteResultAsync( byte resultId, CancellationToken cancellationToken = default )
        => SendForReceiveStatusAsync( CommandId.ResultDelete, new byte[] { resultId }, cancellationToken );

    /// <summary>
    /// Starts a firmware update session.
    /// </summary>
    /// <param name="imageSize">Total image size in bytes.</param>
    /// <param name="imageCrc32">CRC-32 over the complete image.</param>
    /// <param name="firmwarePreview">Optional first bytes of the firmware image (at most 16).</param>
    /// <param name="requestedChunkSize">Requested chunk size in bytes (at least 1).</param>
    public async Task<FirmwareUpdateSession> StartFirmwareUpdateAsync(
        uint imageSize, uint imageCrc32, ReadOnlyMemory<byte> firmwarePreview, ushort requestedChunkSize = ProtocolConstants.DefaultFirmwareChunkSize, CancellationToken cancellationToken = default ) {
        ArgumentOutOfRangeException.ThrowIfZero( requestedChunkSize );
        // The preview field is fixed at 16 bytes, so anything longer cannot be encoded.
        if (firmwarePreview.Length > ProtocolConstants.FirmwarePreviewLength) {
            throw new ArgumentException( $"The firmware preview must not exceed {ProtocolConstants.FirmwarePreviewLength} bytes.", nameof( firmwarePreview ) );
        }

        // The request is 26 bytes: size, CRC-32, chunk size and a fixed 16-byte preview. A shorter
        // preview leaves its tail zero.
        var buffer = new byte[4 + 4 + 2 + ProtocolConstants.FirmwarePreviewLength];
        var writer = new PayloadWriter( buffer );
        writer.WriteUInt32( imageSize );
        writer.WriteUInt32( imageCrc32 );
        writer.WriteUInt16( requestedChunkSize );
        writer.WriteBytes( firmwarePreview.Span );

        var response = await SendCommandAsync( CommandId.FirmwareUpdateStart, buffer, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, 4 );
        var reader = new PayloadReader( response.Payload.Span );
        return new FirmwareUpdateSession( (ReceiveStatus) reader.ReadByte(), reader.ReadByte(), reader.ReadUInt16() );
    }

    /// <summary>
    /// Transfers one firmware chunk; the device verifies its CRC-16.
    /// </summary>
    public async Task<FirmwareChunkAcknowledgement> SendFirmwareChunkAsync(
        byte sessionId, uint chunkOffset, ReadOnlyMemory<byte> chunkData, CancellationToken cancellationToken = default ) {
        if (chunkData.IsEmpty) {
            throw new ArgumentException( "A firmware chunk must contain at least one byte.", nameof( chunkData ) );
        }

        // The chunk header is 9 bytes (session, offset, length and CRC-16), followed by the data.
        // The length is written as 16 bits.
        var buffer = new byte[1 + 4 + 2 + 2 + chunkData.Length];
        var writer = new PayloadWriter( buffer );
        writer.WriteByte( sessionId );
        writer.WriteUInt32( chunkOffset );
        writer.WriteUInt16( (ushort) chunkData.Length );
        writer.WriteUInt16( Crc16.Compute( chunkData.Span ) );
        writer.WriteBytes( chunkData.Span );

        var response = await SendCommandAsync( CommandId.FirmwareUpdateChunk, buffer, cancellationToken ).ConfigureAwait( false );
        // The acknowledgement is 8 bytes: status, one byte, the next expected offset and a 16-bit
        // value.
        EnsurePayloadLength( response, 1 + 1 + 4 + 2 );
        var reader = new PayloadReader( response.Payload.Span );
        return new FirmwareChunkAcknowledgement(
            (ReceiveStatus) reader.ReadByte(),
            reader.ReadByte(),
            reader.ReadUInt32(),
            reader.ReadUInt16() );
    }

    /// <summary>
    /// Returns the current firmware update progress and status.
    /// </summary>
    public async Task<FirmwareUpdateStatusInfo> GetFirmwareUpdateStatusAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.FirmwareUpdateStatusGet, default, cancellationToken ).ConfigureAwait( false );
        // The status reply is 17 bytes: 1 + 1 + 2 + 4 + 4 + 4 + 1.
        EnsurePayloadLength( response, 1 + 1 + 2 + 4 + 4 + 4 + 1 );
        var reader = new PayloadReader( response.Payload.Span );
        return new FirmwareUpdateStatusInfo(
            (FirmwareUpdateStatus) reader.ReadByte(),
            reader.ReadByte(),
            reader.ReadUInt16(),
            reader.ReadUInt32(),
            reader.ReadUInt32(),
            reader.ReadUInt32(),
            (FirmwareUpdateError) reader.ReadByte() );
    }

    /// <summary>
    /// Finishes the firmware update, optionally restarting to activate the new image.
    /// </summary>
    public async Task<FirmwareUpdateResult> FinishFirmwareUpdateAsync(
        byte sessionId, FirmwareApplyMode applyMode, CancellationToken cancellationToken = default ) {
        var buffer = new byte[] { sessionId, (byte) applyMode };
        // Finishing uses its own, separate timeout instead of the general command timeout.
        var response = await SendCommandAsync( (byte) CommandId.FirmwareUpdateFinish, buffer, _options.FirmwareFinishTimeout, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, 3 );
        var reader = new PayloadReader( response.Payload.Span );
        return new FirmwareUpdateResult( (ReceiveStatus) reader.ReadByte(), (FirmwareUpdateStatus) reader.ReadByte(), (FirmwareUpdateError) reader.ReadByte() );
    }

    /// <summary>
    /// Aborts a running firmware update session; the device switches back to inactive and continues with its old firmware.
    /// </summary>
    public Task<ReceiveStatus> AbortFirmwareUpdateAsync( byte sessionId, CancellationToken cancellationToken = default )
        => SendForReceiveStatusAsync( CommandId.FirmwareUpdateAbort, new byte[] { sessionId }, cancellationToken );

    /// <summary>
    /// Returns the number of stored error journal entries.
    /// </summary>
    public async Task<ushort> GetErrorCountAsync( CancellationToken cancellationToken = default ) {
        var response = await SendCommandAsync( CommandId.ErrorGetCount, default, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, 2 );
        var reader = new PayloadReader( response.Payload.Span );
        return reader.ReadUInt16();
    }

    /// <summary>
    /// Returns the error journal entry with the specified error ID.
    /// </summary>
    public async Task<DeviceErrorEntry> GetErrorAsync( ushort errorId, CancellationToken cancellationToken = default ) {
        var buffer = new byte[2];
        var writer = new PayloadWriter( buffer );
        writer.WriteUInt16( errorId );
        var response = await SendCommandAsync( CommandId.ErrorGet, buffer, cancellationToken ).ConfigureAwait( false );
        // An error entry is 37 bytes: a code byte, two 16-bit values and a 32-byte text field.
        EnsurePayloadLength( response, 1 + 2 + 2 + ProtocolConstants.ErrorDescriptionLength );
        var reader = new PayloadReader( response.Payload.Span );
        return new DeviceErrorEntry(
            (IpTesterErrorCode) reader.ReadByte(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadAsciiField( ProtocolConstants.ErrorDescriptionLength ) );
    }

    /// <summary>
    /// Deletes the error journal entry with the specified error ID.
    /// </summary>
    public Task<ReceiveStatus> DeleteErrorAsync( ushort errorId, CancellationToken cancellationToken = default ) {
        var buffer = new byte[2];
        var writer = new PayloadWriter( buffer );
        writer.WriteUInt16( errorId );
        return SendForReceiveStatusAsync( CommandId.ErrorDelete, buffer, cancellationToken );
    }

    /// <summary>
    /// Deletes all error journal entries.
    /// </summary>
    public Task<ReceiveStatus> ClearErrorsAsync( CancellationToken cancellationToken = default )
        => SendForReceiveStatusAsync( CommandId.ErrorClear, default, cancellationToken );

    /// <summary>
    /// Lengths are compared exactly, so extra trailing bytes are rejected as well as missing ones.
    /// </summary>
    private static void EnsurePayloadLength( IpTesterFrame frame, int expectedLength ) {
        if (frame.PayloadLength != expectedLength) {
            throw new IpTesterProtocolException( $"Unexpected payload length for command 0x{frame.CommandCode:X2}: {expectedLength} bytes expected, {frame.PayloadLength} bytes received." );
        }
    }

    private static Preset ReadPreset( ref PayloadReader reader ) {
        var name = reader.ReadAsciiField( ProtocolConstants.PresetNameLength );
        var mode = (TestMode) reader.ReadByte();
        var pressure = new PressureParameters( reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() );
        var vacuum = new VacuumParameters( reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() );
        var info = reader.ReadAsciiField( ProtocolConstants.ExecutionInfoLength );
        return new Preset( name, mode, pressure, vacuum, info );
    }

    private static void WritePreset( ref PayloadWriter writer, Preset preset ) {
        writer.WriteAsciiField( preset.Name, ProtocolConstants.PresetNameLength );
        writer.WriteByte( (byte) preset.Mode );
        writer.WriteSingle( preset.Pressure.TargetValuePa );
        writer.WriteSingle( preset.Pressure.MaxLeakagePa );
        writer.WriteSingle( preset.Pressure.HoldTimeSeconds );
        writer.WriteSingle( preset.Pressure.TimeoutSeconds );
        writer.WriteSingle( preset.Vacuum.TargetValuePa );
        writer.WriteSingle( preset.Vacuum.MaxLeakagePa );
        writer.WriteSingle( preset.Vacuum.HoldTimeSeconds );
        writer.WriteSingle( preset.Vacuum.TimeoutSeconds );
        writer.WriteAsciiField( preset.ExecutionInfo, ProtocolConstants.ExecutionInfoLength );
    }

    /// <summary>
    /// Every command that answers only with a status must reply with exactly one byte.
    /// </summary>
    private async Task<ReceiveStatus> SendForReceiveStatusAsync( CommandId commandId, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken ) {
        var response = await SendCommandAsync( commandId, payload, cancellationToken ).ConfigureAwait( false );
        EnsurePayloadLength( response, 1 );
        return (ReceiveStatus) response.Payload.Span[0];
    }

    /// <summary>
    /// Initializes a client for the specified serial port.
    /// </summary>
    public IpTesterClient( IpTesterConnectionOptions options, ILogger<IpTesterClient>? logger = null ) {
        ArgumentNullException.ThrowIfNull( options );
        if (string.IsNullOrWhiteSpace( options.PortName )) {
            throw new ArgumentException( "A serial port name must be supplied.", nameof( options ) );
        }
        // The options are copied, so later changes by the caller do not reach the client. The
        // Timeout setter changes only this copy.
        _options = options.Clone();
        _logger = logger ?? NullLogger<IpTesterClient>.Instance;
    }

    /// <summary>
    /// Initializes a client for the specified serial port using default settings
    /// (8 data bits, no parity, 1 stop bit, 0.5 second timeout).
    /// </summary>
    /// <param name="portName">Name of the serial port, e.g. <c>COM3</c>.</param>
    /// <param name="baudRate">Baud rate; must be 250,000 baud for the IP Tester.</param>
    public IpTesterClient( string portName, int baudRate = ProtocolConstants.DefaultBaudRate, ILogger<IpTesterClient>? logger = null )
        : this( new IpTesterConnectionOptions { PortName = portName, BaudRate = baudRate }, logger ) { }

    /// <summary>
    /// Raised on every frame that is sent or received, with the raw bytes.
    /// </summary>
    public event EventHandler<FrameTraceEventArgs>? FrameTraced;

    /// <summary>
    /// Gets the name of the configured serial port, e.g. <c>COM3</c>.
    /// </summary>
    public string PortName => _options.PortName;

    /// <summary>
    /// Gets the configured baud rate.
    /// </summary>
    public int BaudRate => _options.BaudRate;

    /// <summary>
    /// Gets a value indicating whether the serial port is open.
    /// </summary>
    public bool IsConnected => _port?.IsOpen ?? false;

    /// <summary>
    /// Gets or sets the timeout for waiting for the response to a command (default 0.5 s).
    /// </summary>
    public TimeSpan Timeout {
        get => _options.Timeout;
        set {
            // A zero or negative timeout would make every read fail immediately, so it is
            // rejected.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual( value, TimeSpan.Zero );
            _options.Timeout = value;
        }
    }

    /// <summary>
    /// Gets the raw bytes of the request most recently sent (initial command or data packet),
    /// or <c>null</c> if no request has been sent yet.
    /// </summary>
    public byte[]? LastRequestBytes { get; private set; }

    /// <summary>
    /// Gets the raw bytes of the most recently received response frame,
    /// or <c>null</c> if no response has been received yet.
    /// </summary>
    public byte[]? LastResponseBytes { get; private set; }

    /// <summary>
    /// Gets the most recently received response frame, or <c>null</c> if no response has been received yet.
    /// </summary>
    public IpTesterFrame? LastResponseFrame { get; private set; }

    /// <summary>
    /// Returns the names of the serial ports available on the system.
    /// </summary>
    public static IReadOnlyList<string> GetAvailablePortNames() {
        var names = System.IO.Ports.SerialPort.GetPortNames();
        Array.Sort( names, StringComparer.OrdinalIgnoreCase );
        // The simulated port is added after sorting, so it always comes last in the list.
        return IpTesterSimulator.Instance.Enabled ? [.. names, "SIM-IPTESTER"] : names;
    }

    /// <summary>
    /// Returns the serial ports available on the system, with a friendly name and description
    /// where the operating system offers one (empty otherwise).
    /// </summary>
    public static IReadOnlyList<SerialPortInfo> GetAvailablePorts() {
        var names = GetAvailablePortNames();
        // On other platforms, and for ports missing from the table, TryGetValue leaves the default
        // tuple in place.
        var descriptions = OperatingSystem.IsWindows() ? ReadWindowsPortDescriptions() : new Dictionary<string, (string, string, string)>();
        var ports = new List<SerialPortInfo>( names.Count );
        foreach (var name in names) {
            if (IpTesterSimulator.IsSimulatedPort( name )) {
                ports.Add( IpTesterSimulator.PortInfo );
            } else {
                descriptions.TryGetValue( name, out var description );
                ports.Add( new SerialPortInfo( name, description.Item1, description.Item2, description.Item3 ) );
            }
        }
        return ports;
    }

    /// <summary>
    /// Opens the configured serial port.
    /// </summary>
    public void Open() {
        ObjectDisposedException.ThrowIf( _disposed, this );
        // Calling Open on an open connection does nothing.
        if (IsConnected) {
            return;
        }
        var port = IpTesterSimulator.IsSimulatedPort( _options.PortName ) ? IpTesterSimulator.Instance.CreateTransport() : new SerialPortTransport( _options );
        try {
            port.Open();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) {
            port.Dispose();
            throw new IpTesterConnectionException( $"The serial port '{_options.PortName}' could not be opened: {ex.Message}", ex );
        }
        _port = port;
        _logger.LogInformation( "Opened IP Tester connection on {PortName} at {BaudRate} baud.", _options.PortName, _options.BaudRate );
    }

    /// <summary>
    /// Closes the serial port if it is open.
    /// </summary>
    public void Close() {
        // _port is cleared before closing, so a send issued during Close sees the client as not
        // connected.
        var port = _port;
        _port = null;
        if (port is null) {
            return;
        }
        try {
            if (port.IsOpen) {
                port.Close();
            }
        } catch (IOException ex) {
            _logger.LogWarning( ex, "Closing the serial port reported an I/O error." );
        } finally {
            port.Dispose();
        }
        _logger.LogInformation( "Closed IP Tester connection on {PortName}.", _options.PortName );
    }

    /// <summary>
    /// Sends a command frame and waits for the response frame with the same transaction ID.
    /// </summary>
    /// <param name="commandId">Command ID.</param>
    /// <param name="payload">Payload (at most 2048 byte).</param>
    public Task<IpTesterFrame> SendCommandAsync( CommandId commandId, ReadOnlyMemory<byte> payload = default, CancellationToken cancellationToken = default )
        => SendCommandAsync( (byte) commandId, payload, cancellationToken );

    /// <summary>
    /// Sends a command frame with a raw command code and waits for the response frame
    /// with the same transaction ID.
    /// </summary>
    /// <param name="commandCode">Command ID; use this overload for commands not listed in <see cref="CommandId"/>.</param>
    /// <param name="payload">Payload (at most 2048 byte).</param>
    public Task<IpTesterFrame> SendCommandAsync( byte commandCode, ReadOnlyMemory<byte> payload = default, CancellationToken cancellationToken = default )
        => SendCommandAsync( commandCode, payload, _options.Timeout, cancellationToken );

    private async Task<IpTesterFrame> SendCommandAsync( byte commandCode, ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken ) {
        ObjectDisposedException.ThrowIf( _disposed, this );
        // The gate lets only one command through at a time. Request and response share one stream,
        // and the transaction counter is not otherwise synchronized.
        await _gate.WaitAsync( cancellationToken ).ConfigureAwait( false );
        try {
            var port = _port ?? throw new IpTesterConnectionException( "The client is not connected. Call Open() before sending commands." );
            if (!port.IsOpen) {
                throw new IpTesterConnectionException( "The serial port is not open." );
            }

            var transactionId = NextTransactionId();
            var request = FrameCodec.Build( MessageType.Request, transactionId, commandCode, payload.Span );
            // The last response is cleared here, so after a failed or timed-out command it is null
            // rather than the answer to an earlier request.
            LastRequestBytes = request;
            LastResponseBytes = null;
            LastResponseFrame = null;

            var stream = port.Stream;
            try {
                // Bytes left over from an earlier, timed-out exchange are dropped before sending,
                // so they cannot be taken for this command's response.
                port.DiscardInBuffer();
                await stream.WriteAsync( request, cancellationToken ).ConfigureAwait( false );
                await stream.FlushAsync( cancellationToken ).ConfigureAwait( false );
            } catch (Exception ex) when (IsConnectionLoss( ex, cancellationToken )) {
                throw new IpTesterConnectionException( $"The request could not be sent on '{_options.PortName}': {ex.Message}", ex );
            }
            _logger.LogTrace( "Sent command 0x{CommandCode:X2} (transaction 0x{TransactionId:X2}, {PayloadLength} payload bytes).", commandCode, transactionId, payload.Length );
            RaiseFrameTraced( FrameDirection.Sent, request );

            // The deadline is computed once, before any read. Resynchronizing, reading the header
            // and discarding stale frames all count against the same budget, so the whole wait
            // never exceeds the timeout.
            var deadline = new ReadDeadline( Environment.TickCount64 + (long) timeout.TotalMilliseconds, timeout );
            IpTesterFrame frame;
            byte[] rawResponse;
            // Frames with a different transaction ID are answers to earlier, timed-out requests.
            // They are traced, then either skipped or reported as an error, depending on
            // DiscardStaleResponses.
            while (true) {
                (frame, rawResponse) = await ReadFrameAsync( stream, deadline, cancellationToken ).ConfigureAwait( false );
                RaiseFrameTraced( FrameDirection.Received, rawResponse, frame );
                if (frame.TransactionId == transactionId) {
                    break;
                }
                if (!_options.DiscardStaleResponses) {
                    throw new IpTesterProtocolException( $"Transaction ID mismatch: expected 0x{transactionId:X2}, received 0x{frame.TransactionId:X2}." );
                }
                _logger.LogWarning( "Discarded stale frame with transaction 0x{ReceivedTransactionId:X2} while waiting for 0x{ExpectedTransactionId:X2}.", frame.TransactionId, transactionId );
            }
            // The message type and command code are checked only after the transaction ID matches,
            // because a stale frame can legitimately carry a different command.
            if (frame.MessageType != MessageType.Response) {
                throw new IpTesterProtocolException( $"Unexpected message type 0x{(byte) frame.MessageType:X2} in the response." );
            }
            if (frame.CommandCode != commandCode) {
                throw new IpTesterProtocolException( $"Command ID mismatch: expected 0x{commandCode:X2}, received 0x{frame.CommandCode:X2}." );
            }

            // The last response is only recorded once every check has passed.
            LastResponseBytes = rawResponse;
            LastResponseFrame = frame;
            return frame;
        } finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Closes the connection, if open, and releases the resources of the client.
    /// </summary>
    public void Dispose() {
        if (_disposed) {
            return;
        }
        // The flag is set before cleanup, so a second Dispose call returns at once. Commands
        // issued afterwards throw ObjectDisposedException.
        _disposed = true;
        Close();
        _gate.Dispose();
    }

    private static string DescribeTimeout( TimeSpan timeout )
        => string.Create( CultureInfo.InvariantCulture,
            $"No complete response frame was received within the configured timeout ({timeout.TotalMilliseconds:0} ms deadline exceeded)." );

    [SupportedOSPlatform( "windows" )]
    private static IReadOnlyDictionary<string, (string Label, string Manufacturer, string Description)> ReadWindowsPortDescriptions() {
        try {
            return WindowsSerialPortEnumerator.GetPortDescriptions();
        } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
            return new Dictionary<string, (string, string, string)>();
        }
    }

    /// <summary>
    /// Transaction IDs count from 1 to 255 and wrap back to 1, so 0 is never sent.
    /// </summary>
    private byte NextTransactionId() {
        _transactionId++;
        if (_transactionId == 0) {
            _transactionId = 1;
        }
        return _transactionId;
    }

    private void RaiseFrameTraced( FrameDirection direction, byte[] rawBytes, IpTesterFrame? frame = null ) {
        // The handler is copied once, so a subscriber leaving mid-call cannot cause a null
        // invocation.
        var handler = FrameTraced;
        if (handler is null) {
            return;
        }
        // Sent frames are parsed only for tracing. A frame that fails to parse is still reported,
        // with a null frame.
        if (frame is null) {
            try {
                frame = FrameCodec.Parse( rawBytes );
            } catch (IpTesterProtocolException) {
                frame = null;
            }
        }
        handler( this, new FrameTraceEventArgs( direction, rawBytes, frame ) );
    }

    private async Task<(IpTesterFrame Frame, byte[] RawBytes)> ReadFrameAsync( Stream stream, ReadDeadline deadline, CancellationToken cancellationToken ) {
        // Resynchronize on the start-of-frame marker (0x4950 / "IP").
        byte b = await ReadByteAsync( stream, deadline, cancellationToken ).ConfigureAwait( false );
        // Bytes are skipped until an 'I' is directly followed by a 'P'. If an 'I' is followed by
        // another 'I', the second one becomes the new candidate, so a marker right after a stray
        // 'I' is still found.
        while (true) {
            if (b != ProtocolConstants.FrameHeader0) {
                b = await ReadByteAsync( stream, deadline, cancellationToken ).ConfigureAwait( false );
                continue;
            }
            var next = await ReadByteAsync( stream, deadline, cancellationToken ).ConfigureAwait( false );
            if (next == ProtocolConstants.FrameHeader1) {
                break;
            }
            // The non-'P' byte might itself be the 'I' of a real marker, so it is tested again
            // instead of being dropped.
            b = next;
        }

        // Read the rest of the fixed header, then the payload and the trailing bytes.
        var fixedHeader = new byte[ProtocolConstants.FixedHeaderBytes];
        await ReadExactAsync( stream, fixedHeader, deadline, cancellationToken ).ConfigureAwait( false );
        var payloadLength = (fixedHeader[4] << 8) | fixedHeader[5];

        // A frame is the 2-byte marker, the 6-byte fixed header, the payload and 4 trailing bytes,
        // so 12 bytes plus the payload. For example, a 16-byte payload gives a 28-byte frame.
        // Bytes 4 and 5 of the fixed header carry the payload length, high byte first.
        var rawBytes = new byte[ProtocolConstants.FrameOverheadBytes + payloadLength];
        rawBytes[0] = ProtocolConstants.FrameHeader0;
        rawBytes[1] = ProtocolConstants.FrameHeader1;
        fixedHeader.CopyTo( rawBytes, 2 );
        // The marker and header are already in place, so only the payload and the trailing bytes
        // are read, starting at index 8.
        await ReadExactAsync( stream, rawBytes.AsMemory( 8 ), deadline, cancellationToken ).ConfigureAwait( false );
        return (FrameCodec.Parse( rawBytes ), rawBytes);
    }

    private async Task<byte> ReadByteAsync( Stream stream, ReadDeadline deadline, CancellationToken cancellationToken ) {
        var buffer = new byte[1];
        await ReadExactAsync( stream, buffer, deadline, cancellationToken ).ConfigureAwait( false );
        return buffer[0];
    }

    /// <summary>
    /// Reads exactly <c>buffer.Length</c> bytes within the deadline.
    /// </summary>
    private async Task ReadExactAsync( Stream stream, Memory<byte> buffer, ReadDeadline deadline, CancellationToken cancellationToken ) {
        var total = 0;
        while (total < buffer.Length) {
            // Cancellation and the deadline are checked before each read, so every retry stops as
            // soon as either one is reached.
            cancellationToken.ThrowIfCancellationRequested();
            if (Environment.TickCount64 >= deadline.At) {
                throw new IpTesterTimeoutException( DescribeTimeout( deadline.Timeout ) );
            }
            var (read, connectionLossException) = await ReadChunkAsync( stream, buffer[total..], cancellationToken ).ConfigureAwait( false );
            if (connectionLossException is not null) {
                throw new IpTesterConnectionException( $"The connection on '{_options.PortName}' was lost while reading: {connectionLossException.Message}", connectionLossException );
            }
            // Nothing arrived within the read timeout. A 1 ms pause stops the loop from spinning,
            // and the deadline check at the top of the loop ends the wait.
            if (read <= 0) {
                await Task.Delay( 1, cancellationToken ).ConfigureAwait( false );
            } else {
                total += read;
            }
        }
    }

    /// <summary>
    /// Stream.Read on the port blocks, so it runs on the thread pool. A read timeout is reported as
    /// zero bytes read, and the caller retries until the deadline. Connection-loss exceptions are
    /// returned rather than thrown, so the caller can wrap them with the port name.
    /// </summary>
    private static Task<(int Read, Exception? ConnectionLossException)> ReadChunkAsync( Stream stream, Memory<byte> buffer, CancellationToken cancellationToken ) {
        return Task.Run<(int Read, Exception? ConnectionLossException)>( () => {
            try {
                return (stream.Read( buffer.Span ), null);
            } catch (TimeoutException) {
                return (0, null);
            } catch (Exception ex) when (IsConnectionLoss( ex, cancellationToken )) {
                return (0, ex);
            }
        }, cancellationToken );
    }

    /// <summary>
    /// An OperationCanceledException counts as a lost connection only when the caller's token did
    /// not request it. A real cancellation therefore passes through unchanged.
    /// </summary>
    private static bool IsConnectionLoss( Exception exception, CancellationToken cancellationToken ) => exception switch {
        IOException or InvalidOperationException or UnauthorizedAccessException => true,
        OperationCanceledException when !cancellationToken.IsCancellationRequested => true,
        _ => false,
    };

    /// <summary>
    /// Captures a screenshot, downloads its encoded data in 1024-byte chunks and decodes it.
    /// </summary>
    /// <returns>The decoded display bitmap.</returns>
    /// <exception cref="IpTesterOperationFailedException">The device rejected a request or returned no data.</exception>
    public async Task<MonochromeBitmap> CaptureScreenshotAsync( IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default ) {
        var info = await TakeScreenshotAsync( cancellationToken ).ConfigureAwait( false );
        if (info.Status != ReceiveStatus.Ok) {
            throw new IpTesterOperationFailedException( "The device rejected the screenshot capture request." );
        }
        return await DownloadScreenshotAsync( info, progress, cancellationToken ).ConfigureAwait( false );
    }

    /// <summary>
    /// Downloads the encoded screenshot of previously captured dimensions and decodes it.
    /// </summary>
    public async Task<MonochromeBitmap> DownloadScreenshotAsync( ScreenshotInfo info, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default ) {
        ArgumentNullException.ThrowIfNull( info );
        // A zero width, height or encoded length means there is no stored screenshot to read.
        if (info.Width == 0 || info.Height == 0 || info.EncodedLength == 0) {
            throw new IpTesterOperationFailedException( "No screenshot is stored on the device. Call TakeScreenshotAsync first." );
        }
        var encoded = new byte[info.EncodedLength];
        uint offset = 0;
        while (offset < info.EncodedLength) {
            // Each request asks for at most 1024 bytes. For example, an encoded length of 2500 is
            // fetched as 1024, 1024 and 452 bytes.
            var count = (ushort) Math.Min( ProtocolConstants.MaxScreenshotChunkBytes, info.EncodedLength - offset );
            var chunk = await GetScreenshotChunkAsync( offset, count, cancellationToken ).ConfigureAwait( false );
            if (chunk.Status != ReceiveStatus.Ok) {
                throw new IpTesterOperationFailedException( $"The device rejected the screenshot chunk at offset {offset}." );
            }
            // A zero-byte chunk would leave the offset unchanged and loop forever, so it is
            // treated as a failure.
            if (chunk.ByteCount == 0) {
                throw new IpTesterOperationFailedException( $"The device returned no data for the screenshot chunk at offset {offset}." );
            }
            chunk.Data.CopyTo( encoded, (int) offset );
            // The offset advances by what the device actually returned, which may be less than
            // requested.
            offset += (uint) chunk.ByteCount;
            progress?.Report( new TransferProgress( offset, info.EncodedLength ) );
        }
        return MonochromeBitmap.FromEncoded( info.Width, info.Height, encoded );
    }

    /// <summary>
    /// Downloads the metadata and the complete measurement data of a stored result.
    /// </summary>
    public async Task<(TestResultInfo Info, IReadOnlyList<MeasurementSample> Samples)> DownloadResultAsync( byte resultId, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default ) {
        var info = await GetResultInfoAsync( resultId, cancellationToken ).ConfigureAwait( false );
        var samples = new List<MeasurementSample>( (int) info.TotalSampleCount );
        // Samples are fetched in blocks of up to 1024, with the count received so far as the next
        // offset. For example, 2500 samples are read at offsets 0, 1024 and 2048.
        while (samples.Count < info.TotalSampleCount) {
            var count = (ushort) Math.Min( ProtocolConstants.MaxResultSampleChunk, info.TotalSampleCount - samples.Count );
            var chunk = await GetResultDataAsync( resultId, (ushort) samples.Count, count, cancellationToken ).ConfigureAwait( false );
            // An empty block would not advance the offset, so it stops the loop with an error.
            if (chunk.Count == 0) {
                throw new IpTesterOperationFailedException( $"The device returned no samples at offset {samples.Count} of result {resultId}." );
            }
            samples.AddRange( chunk );
            progress?.Report( new TransferProgress( samples.Count, info.TotalSampleCount ) );
        }
        return (info, samples);
    }

    /// <summary>
    /// Transfers a complete firmware image to the inactive firmware image of the device and
    /// finishes the update (optionally activating the new image by restarting the device).
    /// If the transfer fails, the session is aborted.
    /// </summary>
    /// <param name="image">The firmware image bytes that become the final firmware image.</param>
    /// <param name="applyMode">Whether to activate the new image by restarting the device afterwards.</param>
    /// <param name="requestedChunkSize">Requested chunk size in bytes (at least 1).</param>
    /// <param name="progress">Optional progress reporting.</param>
    /// <returns>The result of the finish request.</returns>
    /// <exception cref="IpTesterOperationFailedException">A step was rejected or the transfer stalled.</exception>
    /// <exception cref="IpTesterFirmwareUpdateUnconfirmedException">The device did not confirm the finish request; it may have activated the image.</exception>
    public async Task<FirmwareUpdateResult> UpdateFirmwareAsync(
        ReadOnlyMemory<byte> image, FirmwareApplyMode applyMode = FirmwareApplyMode.ActivateImmediately,
        ushort requestedChunkSize = ProtocolConstants.DefaultFirmwareChunkSize, IProgress<FirmwareUpdateProgress>? progress = null, CancellationToken cancellationToken = default ) {
        if (image.IsEmpty) {
            throw new ArgumentException( "The firmware image must not be empty.", nameof( image ) );
        }

        progress?.Report( new FirmwareUpdateProgress( FirmwareUpdatePhase.Starting, 0, image.Length ) );
        var crc32 = Crc32.Compute( image.Span );
        // The preview is always sent as 16 bytes. An image shorter than 16 bytes leaves the
        // remaining bytes zero.
        var firstBytes = new byte[ProtocolConstants.FirmwarePreviewLength];
        var previewSource = image.Span[..Math.Min( ProtocolConstants.FirmwarePreviewLength, image.Length )];
        previewSource.CopyTo( firstBytes );

        var session = await StartFirmwareUpdateAsync( (uint) image.Length, crc32, firstBytes, requestedChunkSize, cancellationToken ).ConfigureAwait( false );
        if (session.Status != ReceiveStatus.Ok) {
            throw new IpTesterOperationFailedException( "The device rejected the firmware update session." );
        }
        // With a zero chunk size, no chunk could ever be sent and the transfer would never
        // advance.
        if (session.AcceptedChunkSize == 0) {
            throw new IpTesterOperationFailedException( "The device accepted a chunk size of zero bytes." );
        }
        _logger.LogInformation( "Firmware update session {SessionId} opened for {ImageSize} bytes with chunk size {ChunkSize}.",
            session.SessionId, image.Length, session.AcceptedChunkSize );

        uint offset = 0;
        try {
            while (offset < image.Length) {
                // The device's accepted chunk size, not the requested one, limits each slice. The
                // last slice takes whatever remains of the image.
                var chunkLength = Math.Min( session.AcceptedChunkSize, image.Length - (int) offset );
                var acknowledgement = await SendFirmwareChunkAsync( session.SessionId, offset, image.Slice( (int) offset, chunkLength ), cancellationToken ).ConfigureAwait( false );
                if (acknowledgement.Status != ReceiveStatus.Ok) {
                    throw new IpTesterOperationFailedException( $"The device rejected the firmware chunk at offset {offset}." );
                }
                // The device decides the next offset. A value that does not move forward would
                // repeat the same chunk forever, so it aborts the transfer.
                if (acknowledgement.NextExpectedOffset <= offset) {
                    throw new IpTesterOperationFailedException( $"The device reported a non-advancing next offset ({acknowledgement.NextExpectedOffset}) " +
                        $"for the chunk at offset {offset}." );
                }
                // Taking the device's offset rather than adding the chunk length lets the device
                // ask for data again from an earlier point.
                offset = acknowledgement.NextExpectedOffset;
                progress?.Report( new FirmwareUpdateProgress( FirmwareUpdatePhase.Transferring, offset, image.Length ) );
            }

            progress?.Report( new FirmwareUpdateProgress( FirmwareUpdatePhase.Finishing, image.Length, image.Length ) );
            FirmwareUpdateResult result;
            // Once the finish request is sent, the device may already be activating and
            // restarting. Silence or cancellation therefore raises the "unconfirmed" exception and
            // no abort is sent.
            try {
                result = await FinishFirmwareUpdateAsync( session.SessionId, applyMode, cancellationToken ).ConfigureAwait( false );
            } catch (Exception exception) when (exception is IpTesterException or OperationCanceledException) {
                _logger.LogWarning( exception, "No response to the finish request of firmware update session {SessionId}; the outcome is unknown.", session.SessionId );
                throw new IpTesterFirmwareUpdateUnconfirmedException(
                    "The firmware image was transferred, but the device did not confirm the finish request. It may have activated the image and be restarting.", exception );
            }
            progress?.Report( new FirmwareUpdateProgress( FirmwareUpdatePhase.Completed, image.Length, image.Length ) );
            return result;
        } catch (Exception exception) when (exception is not IpTesterFirmwareUpdateUnconfirmedException) {
            progress?.Report( new FirmwareUpdateProgress( FirmwareUpdatePhase.Aborting, offset, image.Length ) );
            try {
                // CancellationToken.None is used so that the abort is still sent when the failure
                // was itself a cancellation.
                await AbortFirmwareUpdateAsync( session.SessionId, CancellationToken.None ).ConfigureAwait( false );
                _logger.LogInformation( "Firmware update session {SessionId} aborted after {Reason}.", session.SessionId, exception.GetType().Name );
            } catch (Exception abortException) {
                _logger.LogWarning( abortException, "Aborting firmware update session {SessionId} failed.", session.SessionId );
            }
            progress?.Report( new FirmwareUpdateProgress( FirmwareUpdatePhase.Aborted, offset, image.Length ) );
            throw;
        }
    }

    /// <summary>
    /// Loads a firmware image file and transfers, finishes, and optionally activates it.
    /// </summary>
    /// <inheritdoc cref="UpdateFirmwareAsync"/>
    public async Task<FirmwareUpdateResult> UpdateFirmwareFromFileAsync(
        string imagePath, FirmwareApplyMode applyMode = FirmwareApplyMode.ActivateImmediately,
        ushort requestedChunkSize = ProtocolConstants.DefaultFirmwareChunkSize, IProgress<FirmwareUpdateProgress>? progress = null, CancellationToken cancellationToken = default ) {
        ArgumentException.ThrowIfNullOrWhiteSpace( imagePath );
        var image = await File.ReadAllBytesAsync( imagePath, cancellationToken ).ConfigureAwait( false );
        return await UpdateFirmwareAsync( image, applyMode, requestedChunkSize, progress, cancellationToken ).ConfigureAwait( false );
    }

    /// <summary>
    /// Reads all stored presets (preset IDs 0 to count-1).
    /// </summary>
    public async Task<IReadOnlyList<Preset>> GetAllPresetsAsync( CancellationToken cancellationToken = default ) {
        var count = await GetPresetCountAsync( cancellationToken ).ConfigureAwait( false );
        var presets = new List<Preset>( count );
        // The count is a byte, so the IDs run from 0 to at most 254 and the loop always ends. A
        // count of 0 returns an empty list.
        for (byte id = 0; id < count; id++) {
            presets.Add( await GetPresetAsync( id, cancellationToken ).ConfigureAwait( false ) );
        }
        return presets;
    }

    /// <summary>
    /// Reads the metadata of all stored results (result IDs 0 to count-1).
    /// </summary>
    public async Task<IReadOnlyList<TestResultInfo>> GetAllResultInfosAsync( CancellationToken cancellationToken = default ) {
        var count = await GetResultCountAsync( cancellationToken ).ConfigureAwait( false );
        var results = new List<TestResultInfo>( count );
        for (byte id = 0; id < count; id++) {
            results.Add( await GetResultInfoAsync( id, cancellationToken ).ConfigureAwait( false ) );
        }
        return results;
    }

    /// <summary>
    /// Reads all stored error journal entries (error IDs 0 to count-1).
    /// </summary>
    public async Task<IReadOnlyList<DeviceErrorEntry>> GetAllErrorsAsync( CancellationToken cancellationToken = default ) {
        var count = await GetErrorCountAsync( cancellationToken ).ConfigureAwait( false );
        var errors = new List<DeviceErrorEntry>( count );
        // With a 16-bit count, the IDs stay below 65535, so the counter never wraps.
        for (ushort id = 0; id < count; id++) {
            errors.Add( await GetErrorAsync( id, cancellationToken ).ConfigureAwait( false ) );
        }
        return errors;
    }

    /// <summary>
    /// Absolute deadline for completing the response, derived once per command so that
    /// reassembly retries cannot extend the total wait beyond the configured timeout.
    /// </summary>
    private readonly record struct ReadDeadline( long At, TimeSpan Timeout );
}
