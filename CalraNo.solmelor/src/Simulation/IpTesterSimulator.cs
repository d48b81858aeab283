/*
 * Emulates an IP-Tester in memory. Each request frame is answered by RespondAsync, which calls
 * Handle under one lock, builds the response with the production codec, waits an estimated wire
 * and processing time, and then queues the bytes on the requesting stream. Handle dispatches on
 * the command and parses the payload through the Execute or Status wrappers, which turn a short or
 * malformed payload into a single failure byte. Presets, stored results, the error log, the
 * current parameters, the active run, the firmware update state and the last screenshot are all
 * shared state guarded by _gate. A finished run only becomes a stored result when the next request
 * arrives, because every request first calls FinishRunIfDue.
 */
using System.Globalization;
using CalraNo.solmelor.Models;
using CalraNo.solmelor.Protocol;
using CalraNo.solmelor.Transport;

namespace CalraNo.solmelor.Simulation;

/// <summary>
/// A byte-accurate stand-in for a connected IP-Tester: the real frame codec and command layer run against memory, so a
/// session exercises the production protocol exactly as it does over a port - framing, CRCs, every command, and the
/// dialogs those lead to.
///
/// Only the physical chamber is modelled. A pressure phase passes for a fixed-size housing - slightly optimistic for
/// vacuum - with <see cref="LeakFactor"/> bending the outcome for good, failing, and leaking results.
/// </summary>
public sealed class IpTesterSimulator
{
    /// <summary>The name of the simulated serial port. It is synthetic, so nothing needs it installed.</summary>
    public const string PortName = "SIM-IPTESTER";

    /// <summary>The device keeps a bounded result catalogue and evicts the oldest entry.</summary>
    private const int MaxResults = 32;

    /// <summary>The protocol stores presets with a single byte index.</summary>
    private const int MaxPresets = 255;

    /// <summary>A device measurement is coarser than the UI loop that reads it.</summary>
    private const double SampleIntervalSeconds = 0.25;

    /// <summary>
    /// One-byte status codes that lead many responses; the Status wrapper's whole reply is exactly
    /// one of them.
    /// </summary>
    private const byte StatusOk = 1;
    private const byte StatusFailed = 2;

    /// <summary>
    /// The singleton instance.
    /// </summary>
    public static IpTesterSimulator Instance { get; } = new();

    /// <summary>
    /// The serial port information for the simulator
    /// </summary>
    public static SerialPortInfo PortInfo { get; } = new(PortName, "IP-Tester (Simulator)", $"IP-Tester Simulator ({PortName})", @"USB\VID_0483&PID_0003&MI_00");

    /// <summary>
    /// Guards every mutable field below. SetEnabled, LoadContent, Register and Handle all take it,
    /// so protocol handlers never run concurrently.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Streams added by Register. They are only dropped, and closed, when the device is powered
    /// off.
    /// </summary>
    private readonly List<SimulatedStream> _streams = [];
    private readonly List<Preset> _presets = [];
    private readonly List<StoredResult> _results = [];
    private readonly List<DeviceErrorEntry> _errors = [];
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private bool _enabled;
    /// <summary>
    /// Bumped on each power-on and reported in every status reply, so a client can tell that the
    /// device restarted. As a ushort it wraps to 0 after 65535.
    /// </summary>
    private ushort _sessionId;
    /// <summary>
    /// Feeds the default TEST_nnnn names. It rises on each accepted start and is reset to the
    /// number of results seeded or loaded.
    /// </summary>
    private int _runCounter;
    /// <summary>
    /// Working parameters that a new run copies. They are replaced wholesale by PresetApply or
    /// ParametersPressureSet, in the order that command reads its four floats.
    /// </summary>
    private PressureParameters _pressure = new(10_000f, 1_000f, 30f, 10f);
    private VacuumParameters _vacuum = new(-10_000f, 1_000f, 30f, 10f);
    /// <summary>
    /// The test in progress, or null when idle. It is cleared by ControlStop, by power-on and by
    /// FinishRunIfDue once the run is finished.
    /// </summary>
    private SimulatedRun? _run;
    /// <summary>
    /// Replaced by a fresh instance on each state change except chunk receipt, which only advances
    /// ReceivedBytes in place.
    /// </summary>
    private FirmwareState _firmware = new();
    /// <summary>
    /// The last rendered screen. It stays null until ControlTakeScreenshot, so chunk reads before
    /// that fail.
    /// </summary>
    private byte[]? _screenshot;

    /// <summary>1.0 passes every phase, 0.5 stays borderline and 0.0 leaks well past the limit.</summary>
    public double LeakFactor { get; set; } = 0.4;

    /// <summary>
    /// Seeds demo presets, errors and results; the device itself starts powered off.
    /// </summary>
    private IpTesterSimulator() => Reset();

    /// <summary>
    /// Whether the simulated device is currently powered on.
    /// </summary>
    public bool Enabled { get { lock (_gate) return _enabled; } }

    /// <summary>The host's UI marshals by port name, so it needs to recognise the synthetic port.</summary>
    public static bool IsSimulatedPort(string portName) => string.Equals(portName, PortName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Opening the simulated port powers the simulated device, exactly as the relays do for real hardware.</summary>
    public void SetEnabled(bool enabled)
    {
        // Streams are gathered under the lock but closed after it is released, so _gate is not
        // held while they shut down.
        List<SimulatedStream> toClose = [];
        lock (_gate)
        {
            // A repeated call with the same state does nothing, so the session id does not advance
            // twice on a redundant power-on.
            if (_enabled == enabled) return;
            _enabled = enabled;
            // Power-on starts a new session and drops any run and firmware state. Presets, results
            // and errors survive a power cycle.
            if (enabled) { _sessionId++; _run = null; _firmware = new FirmwareState(); }
            else { toClose.AddRange(_streams); _streams.Clear(); }
        }
        foreach (SimulatedStream stream in toClose) stream.CloseStream();
    }

    /// <summary>
    /// Loads external content sets if exist.
    /// </summary>
    public void LoadContent(IEnumerable<Preset> presets, IEnumerable<SimulatedResult> results)
    {
        // Both sequences are materialised before the lock, so a lazy enumerable never runs while
        // _gate is held.
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(results);
        // Only the first 255 presets are kept, matching the one-byte index. Results keep the last
        // 32, and each is turned into samples by building a run and sampling it.
        List<Preset> loadedPresets = presets.Take(MaxPresets).ToList();
        List<StoredResult> loadedResults = results.TakeLast(MaxResults).Select(result => StoredResult.From(SimulatedRun.Create(result.Name, result.Mode, result.Pressure, result.Vacuum, result.LeakFactor))).ToList();

        lock (_gate)
        {
            _presets.Clear();
            _presets.AddRange(loadedPresets);
            _results.Clear();
            _results.AddRange(loadedResults);
            // Numbering continues after the loaded results. For example, with five loaded, the
            // next unnamed start is TEST_0006.
            _runCounter = loadedResults.Count;
        }
    }

    internal IIpTesterTransport CreateTransport() => new SimulatedTransport(this);

    internal void Register(SimulatedStream stream) { lock (_gate) _streams.Add(stream); }

    /// <summary>
    /// Runs off the caller's thread. The delay below imitates a device that needs time on the wire
    /// and to process the command.
    /// </summary>
    internal async Task RespondAsync(SimulatedStream stream, IpTesterFrame request, int requestLength)
    {
        // Any failure, whether in handling, framing or queueing, is swallowed and no response is
        // queued, so the client sees a timeout just as it would with a silent device.
        try
        {
            // Frames other than requests get no reply.
            if (request.MessageType != MessageType.Request) return;
            (byte[] payload, int processingMs) = Handle(request);
            byte[] response = FrameCodec.Build(MessageType.Response, request.TransactionId, request.CommandCode, payload);
            // Counts ten bit times per byte (start, eight data and stop bits) for request plus
            // response. For example, if the rate were 115200 baud, 20 + 30 bytes give 50 × 10 ×
            // 1000 / 115200 ≈ 4.3 ms.
            double wireMs = (requestLength + response.Length) * 10.0 * 1000.0 / ProtocolConstants.DefaultBaudRate;
            // A fixed 3 ms, plus the wire time, plus the per-command processing time returned by
            // Handle.
            await Task.Delay(TimeSpan.FromMilliseconds(3 + wireMs + processingMs)).ConfigureAwait(false);
            stream.Enqueue(response);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Called only from the constructor, before any stream exists, so it runs without the lock.
    /// </summary>
    private void Reset()
    {
        _presets.Clear();
        _presets.Add(new Preset("Housing Small", TestMode.Pressure, new PressureParameters(10_000f, 500f, 30f, 10f), VacuumParameters.Zero, "Close all cable glands before starting."));
        _presets.Add(new Preset("Housing Large", TestMode.Pressure, new PressureParameters(15_000f, 1_000f, 60f, 20f), VacuumParameters.Zero, "Close all cable glands before starting."));
        _presets.Add(new Preset("Vacuum Check", TestMode.Vacuum, PressureParameters.Zero, new VacuumParameters(-10_000f, 1_000f, 45f, 15f), "Connect the vacuum hose to the test port."));
        _presets.Add(new Preset("Full Test", TestMode.PressureAndVacuum, new PressureParameters(10_000f, 800f, 30f, 10f), new VacuumParameters(-10_000f, 800f, 30f, 10f), "Run pressure first, then vacuum."));
        _errors.Clear();
        _errors.Add(new DeviceErrorEntry(IpTesterErrorCode.PressureBuildTimeout, 312, 0, "Pressure build timeout"));
        _errors.Add(new DeviceErrorEntry(IpTesterErrorCode.NoPressureChange, 1180, 0, "No pressure change"));
        _results.Clear();

        // The leak factors 0.3, 0.5 and 1.6 give the catalogue a spread of outcomes against the
        // LeakFactor scale.
        AddCompletedResult("DEMO_0001", TestMode.Pressure, new PressureParameters(10_000f, 500f, 20f, 8f), VacuumParameters.Zero, 0.3);
        AddCompletedResult("DEMO_0002", TestMode.Vacuum, PressureParameters.Zero, new VacuumParameters(-10_000f, 500f, 20f, 8f), 0.5);
        AddCompletedResult("DEMO_0003", TestMode.Pressure, new PressureParameters(10_000f, 500f, 20f, 8f), VacuumParameters.Zero, 1.6);
        // Matches the three demo results, so the first unnamed run becomes TEST_0004.
        _runCounter = 3;
    }

    private void AddCompletedResult(string name, TestMode mode, PressureParameters pressure, VacuumParameters vacuum, double leak)
    {
        var run = SimulatedRun.Create(name, mode, pressure, vacuum, leak);
        _results.Add(StoredResult.From(run));
    }

    /// <summary>
    /// Returns the response payload and a simulated processing time in milliseconds. Every branch
    /// runs under _gate, and the lambdas read and write fields directly.
    /// </summary>
    private (byte[] Payload, int ProcessingMs) Handle(IpTesterFrame request)
    {
        lock (_gate)
        {
            // This comes first so that a run which ended since the last request is already in
            // _results when counts or results are queried.
            FinishRunIfDue();
            switch (request.Command)
            {
                // The count is cast to a byte; it fits because presets are capped at 255.
                case CommandId.PresetGetCount: return ([(byte)_presets.Count], 6);
                case CommandId.PresetGet: return Execute(request.Payload, (ref PayloadReader reader) =>
                    {
                        byte index = reader.ReadByte();
                        // An out-of-range index returns a lone failure byte instead of a preset
                        // record, so a client tells them apart by length.
                        if (index >= _presets.Count) return [StatusFailed];
                        return WritePreset(_presets[index]);
                    }, 12);
                case CommandId.PresetDelete: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        byte index = reader.ReadByte();
                        if (index >= _presets.Count) return false;
                        // Removing shifts every later preset down by one index.
                        _presets.RemoveAt(index);
                        return true;
                    }, 80);
                case CommandId.PresetAdd: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        // Refused once 255 presets are stored, the most a one-byte index can
                        // address.
                        if (_presets.Count >= MaxPresets) return false;
                        _presets.Add(ReadPreset(ref reader));
                        return true;
                    }, 80);
                case CommandId.PresetEdit: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        byte index = reader.ReadByte();
                        if (index >= _presets.Count) return false;
                        _presets[index] = ReadPreset(ref reader);
                        return true;
                    }, 80);
                case CommandId.PresetApply: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        byte index = reader.ReadByte();
                        // Refused while a run is active. Both parameter sets are copied whatever
                        // the preset's mode is.
                        if (index >= _presets.Count || _run is not null) return false;
                        _pressure = _presets[index].Pressure;
                        _vacuum = _presets[index].Vacuum;
                        return true;
                    }, 15);
                case CommandId.ParametersPressureGet: return (WriteParameters(_pressure.TargetValuePa, _pressure.MaxLeakagePa, _pressure.HoldTimeSeconds, _pressure.TimeoutSeconds), 6);
                case CommandId.ParametersVacuumGet: return (WriteParameters(_vacuum.TargetValuePa, _vacuum.MaxLeakagePa, _vacuum.HoldTimeSeconds, _vacuum.TimeoutSeconds), 6);
                case CommandId.ParametersPressureSet: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        _pressure = new PressureParameters(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        return _run is null;
                    }, 10);
                case CommandId.ParametersVacuumSet: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        _vacuum = new VacuumParameters(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        return _run is null;
                    }, 10);
                case CommandId.ControlStart: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        // The mode byte and the fixed-width name are both read before any check,
                        // so a truncated payload fails through the wrapper's exception handling.
                        TestMode mode = (TestMode)reader.ReadByte();
                        string name = reader.ReadAsciiField(ProtocolConstants.TestFileNameLength);
                        // A start is refused while a run is active, for an undefined mode, or
                        // while a firmware update is active.
                        if (_run is not null || !Enum.IsDefined(mode) || _firmware.IsActive) return false;
                        _runCounter++;
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            // A blank name becomes TEST_ plus the counter padded to four digits
                            // with invariant digits, e.g. TEST_0004.
                            name = string.Create(CultureInfo.InvariantCulture, $"TEST_{_runCounter:D4}");
                        }
                        // The run takes a snapshot of the current parameters and LeakFactor;
                        // changing them later does not affect it.
                        _run = SimulatedRun.Create(name, mode, _pressure, _vacuum, LeakFactor);
                        return true;
                    }, 25);
                case CommandId.ControlStop: return Status(request.Payload, (ref PayloadReader _) =>
                    {
                        // Stop reports failure when nothing is running. A stopped run is discarded
                        // and never stored as a result.
                        bool wasRunning = _run is not null;
                        _run = null;
                        return wasRunning;
                    }, 15);
                case CommandId.ControlStatusGet: return (WriteStatus(), 4);
                // Button presses are only range-checked against ControlButton and change no state.
                case CommandId.ControlPressButton: return Status(request.Payload, (ref PayloadReader reader) => Enum.IsDefined((ControlButton)reader.ReadByte()), 10);
                // Renders and keeps the screen image. The reply carries only its size; the bytes
                // are fetched with ControlGetScreenshot.
                case CommandId.ControlTakeScreenshot: return (TakeScreenshot(), 350);
                case CommandId.ControlShowConnectScreen: return ([], 5);
                case CommandId.ControlGetScreenshot: return Execute(request.Payload, GetScreenshotChunk, 25);
                // Fits in a byte because results are capped at 32.
                case CommandId.ResultGetCount: return ([(byte)_results.Count], 6);
                case CommandId.ResultGetInfo: return Execute(request.Payload, (ref PayloadReader reader) =>
                    {
                        byte index = reader.ReadByte();
                        // An out-of-range index gets a zero-filled 68-byte record, not a failure
                        // byte.
                        if (index >= _results.Count) return new byte[68];
                        return WriteResultInfo(_results[index]);
                    }, 12);
                case CommandId.ResultGetData: return Execute(request.Payload, WriteResultData, 30);
                case CommandId.ResultDelete: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        byte index = reader.ReadByte();
                        if (index >= _results.Count) return false;
                        _results.RemoveAt(index);
                        return true;
                    }, 80);
                case CommandId.FirmwareUpdateStart: return Execute(request.Payload, StartFirmware, 120);
                case CommandId.FirmwareUpdateChunk: return Execute(request.Payload, ReceiveFirmwareChunk, 22);
                case CommandId.FirmwareUpdateStatusGet: return (WriteFirmwareStatus(), 6);
                case CommandId.FirmwareUpdateFinish: return Execute(request.Payload, FinishFirmware, 900);
                // Abort succeeds only for the active update's session. The fresh state carries
                // Aborted and no session, chunk size or byte counts.
                case CommandId.FirmwareUpdateAbort: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        byte session = reader.ReadByte();
                        if (!_firmware.IsActive || session != _firmware.SessionId) return false;
                        _firmware = new FirmwareState { Status = FirmwareUpdateStatus.Aborted };
                        return true;
                    }, 40);
                // The count is sent as a ushort, unlike the byte counts for presets and results.
                case CommandId.ErrorGetCount: return (WriteUInt16((ushort)_errors.Count), 6);
                // An out-of-range id yields a zero-filled error record rather than a failure byte.
                case CommandId.ErrorGet: return Execute(request.Payload, (ref PayloadReader reader) => WriteError(reader.ReadUInt16()), 10);
                case CommandId.ErrorDelete: return Status(request.Payload, (ref PayloadReader reader) =>
                    {
                        ushort id = reader.ReadUInt16();
                        // Ids are positions in the list, so deleting one renumbers every later
                        // entry.
                        if (id >= _errors.Count) return false;
                        _errors.RemoveAt(id);
                        return true;
                    }, 60);
                case CommandId.ErrorClear: return Status(request.Payload, (ref PayloadReader _) =>
                    {
                        _errors.Clear();
                        return true;
                    }, 60);
                // Unknown commands get a single failure byte.
                default: return ([StatusFailed], 5);
            }
        }
    }

    /// <summary>
    /// Runs a handler that builds the whole reply payload. ArgumentException and
    /// IndexOutOfRangeException, which cover short payloads and bad span ranges, become a single
    /// failure byte. Any other exception escapes to RespondAsync, where no reply is sent.
    /// </summary>
    private static (byte[] Payload, int ProcessingMs) Execute(ReadOnlyMemory<byte> request, ExecuteHandler action, int processingMs)
    {
        try
        {
            PayloadReader reader = new(request.Span);
            return (action(ref reader), processingMs);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
            return ([StatusFailed], processingMs);
        }
    }
    /// <summary>
    /// A custom delegate is needed because the reader is passed by ref, which Func cannot express.
    /// That way every read advances the same reader instance.
    /// </summary>
    private delegate byte[] ExecuteHandler(ref PayloadReader reader);

    /// <summary>
    /// Like Execute, but the handler answers true or false and the reply is the single matching
    /// status byte.
    /// </summary>
    private static (byte[] Payload, int ProcessingMs) Status(ReadOnlyMemory<byte> request, StatusHandler action, int processingMs)
    {
        try
        {
            PayloadReader reader = new(request.Span);
            return ([action(ref reader) ? StatusOk : StatusFailed], processingMs);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
            return ([StatusFailed], processingMs);
        }
    }
    private delegate bool StatusHandler(ref PayloadReader reader);

    /// <summary>
    /// Moves a finished run into the catalogue. When 32 results are already stored, the oldest at
    /// index 0 is evicted first, so the newest always ends up last.
    /// </summary>
    private void FinishRunIfDue()
    {
        if (_run is null || !_run.IsFinished) return;
        if (_results.Count >= MaxResults) _results.RemoveAt(0);
        _results.Add(StoredResult.From(_run));
        _run = null;
    }

    /// <summary>
    /// The reply is 11 bytes: a status byte, two floats (from the second and third values of At)
    /// and the session id. When idle, the status is Idle and both floats are zero.
    /// </summary>
    private byte[] WriteStatus()
    {
        DeviceStatus status = DeviceStatus.Idle;
        double pressure = 0, measuredPressure = 0;
        if (_run is not null)
        {
            (status, pressure, measuredPressure) = _run.At(_run.Elapsed);
            // Adds a ripple of up to ±6 to the measured value only, so a reading moves between
            // polls while the other value stays smooth.
            measuredPressure += Math.Sin(_run.Elapsed * 7.0) * 6.0;
        }
        byte[] payload = new byte[11];
        PayloadWriter writer = new(payload);
        writer.WriteByte((byte)status);
        writer.WriteSingle((float)pressure);
        writer.WriteSingle((float)measuredPressure);
        writer.WriteUInt16(_sessionId);
        return payload;
    }

    /// <summary>
    /// Fill is the absolute measured value over the larger of the two target magnitudes. For
    /// example, measured −5000 with targets 10000 and −10000 gives 0.5. When idle, both inputs are
    /// zero.
    /// </summary>
    private byte[] TakeScreenshot()
    {
        double measured = 0, fill = 0;
        if (_run is not null)
        {
            (_, _, measured) = _run.At(_run.Elapsed);
            double target = Math.Max(Math.Abs(_pressure.TargetValuePa), Math.Abs(_vacuum.TargetValuePa));
            fill = target > 0 ? Math.Abs(measured) / target : 0;
        }
        _screenshot = SimulatedScreen.RenderEncoded(measured / 100.0, fill);
        // The reply is 9 bytes: an ok byte, the screen width and height, and the encoded image
        // length that chunk reads page through.
        byte[] payload = new byte[9];
        PayloadWriter writer = new(payload);
        writer.WriteByte(StatusOk);
        writer.WriteUInt16(ProtocolConstants.ScreenWidth);
        writer.WriteUInt16(ProtocolConstants.ScreenHeight);
        writer.WriteUInt32((uint)_screenshot.Length);
        return payload;
    }

    private byte[] GetScreenshotChunk(ref PayloadReader reader)
    {
        uint offset = reader.ReadUInt32();
        ushort requested = reader.ReadUInt16();
        // With no screenshot yet, or an offset at or past the end, the reply is a failure byte and
        // a zero length.
        if (_screenshot is null || offset >= _screenshot.Length) return [StatusFailed, 0, 0];
        // The last chunk is trimmed. For example, with a 1000-byte image, offset 900 and 512
        // requested, 100 bytes are sent.
        int length = Math.Min(requested, _screenshot.Length - (int)offset);
        byte[] payload = new byte[3 + length];
        PayloadWriter writer = new(payload);
        writer.WriteByte(StatusOk);
        writer.WriteUInt16((ushort)length);
        writer.WriteBytes(_screenshot.AsSpan((int)offset, length));
        return payload;
    }

    /// <summary>
    /// Reads the result index, the first sample and the count wanted. The reply is a ushort count
    /// followed by all times and then all pressures, as two separate blocks rather than pairs.
    /// </summary>
    private byte[] WriteResultData(ref PayloadReader reader)
    {
        byte index = reader.ReadByte();
        ushort first = reader.ReadUInt16();
        ushort requested = reader.ReadUInt16();
        // An unknown index gets a two-byte zero count.
        if (index >= _results.Count) return new byte[2];
        MeasurementSample[] samples = _results[index].Samples;
        // Clamped to what remains and never negative. For example, with 41 samples, first 32 and
        // 20 requested, 9 are sent; a first past the end gives 0.
        int count = Math.Max(0, Math.Min(requested, samples.Length - first));
        // Two bytes for the count plus eight per sample, one float for time and one for pressure.
        byte[] payload = new byte[2 + count * 2 * sizeof(float)];
        PayloadWriter writer = new(payload);
        writer.WriteUInt16((ushort)count);
        for (int i = 0; i < count; i++) writer.WriteSingle(samples[first + i].TimeSeconds);
        for (int i = 0; i < count; i++) writer.WriteSingle(samples[first + i].PressurePa);
        return payload;
    }

    /// <summary>
    /// Layout: fixed-width name, result byte, mode byte and sample count. Results are sampled to at
    /// most 65535 points, so the count fits its ushort.
    /// </summary>
    private static byte[] WriteResultInfo(StoredResult result)
    {
        byte[] payload = new byte[ProtocolConstants.ResultNameLength + 1 + 1 + 2];
        PayloadWriter writer = new(payload);
        writer.WriteAsciiField(result.Name, ProtocolConstants.ResultNameLength);
        writer.WriteByte((byte)result.Result);
        writer.WriteByte((byte)result.Mode);
        writer.WriteUInt16((ushort)result.Samples.Length);
        return payload;
    }

    private byte[] WriteError(ushort id)
    {
        // Sized before the range check, so an unknown id returns the same length filled with
        // zeros.
        byte[] payload = new byte[1 + sizeof(ushort) * 2 + ProtocolConstants.ErrorDescriptionLength];
        if (id >= _errors.Count) return payload;
        DeviceErrorEntry error = _errors[id];
        PayloadWriter writer = new(payload);
        writer.WriteByte((byte)error.Code);
        writer.WriteUInt16(error.TimestampSeconds);
        writer.WriteUInt16(error.SessionId);
        writer.WriteAsciiField(error.Description, ProtocolConstants.ErrorDescriptionLength);
        return payload;
    }

    /// <summary>
    /// Reads the image size, skips a 4-byte field and reads the requested chunk size. A start is
    /// refused while a test runs, while an update is active, or when either size is zero.
    /// </summary>
    private byte[] StartFirmware(ref PayloadReader reader)
    {
        uint imageSize = reader.ReadUInt32();
        reader.ReadUInt32();
        ushort requestedChunk = reader.ReadUInt16();
        if (_run is not null || _firmware.IsActive || imageSize == 0 || requestedChunk == 0) return [StatusFailed, 0, 0, 0];
        // The chunk size is capped at 1024. For example, 4096 requested becomes 1024, while 512
        // stays 512.
        ushort chunkSize = Math.Min(requestedChunk, (ushort)1024);
        // Entering Receiving makes IsActive true, which blocks test starts and further update
        // starts until finish or abort.
        _firmware = new FirmwareState { Status = FirmwareUpdateStatus.Receiving, SessionId = (byte)(_firmware.SessionId % 250 + 1), ChunkSize = chunkSize, ImageSize = imageSize };
        byte[] payload = new byte[4];
        PayloadWriter writer = new(payload);
        writer.WriteByte(StatusOk);
        writer.WriteByte(_firmware.SessionId);
        writer.WriteUInt16(chunkSize);
        return payload;
    }

    /// <summary>
    /// Reads session, offset, length, a CRC16 and the data. The image bytes are checked and counted
    /// but not stored.
    /// </summary>
    private byte[] ReceiveFirmwareChunk(ref PayloadReader reader)
    {
        byte session = reader.ReadByte();
        uint offset = reader.ReadUInt32();
        ushort length = reader.ReadUInt16();
        ushort crc = reader.ReadUInt16();
        byte[] bytes = reader.ReadBytes(length);
        ReceiveStatus status = ReceiveStatus.Ok;
        // A chunk is accepted only if it belongs to the active session and starts exactly at the
        // bytes received so far, so chunks must arrive in order with no gaps or repeats. Its
        // length must be between 1 and the negotiated chunk size, and its CRC16 must match.
        if (!_firmware.IsActive || session != _firmware.SessionId || offset != _firmware.ReceivedBytes || length == 0 || length > _firmware.ChunkSize || Crc16.Compute(bytes) != crc)
            status = ReceiveStatus.Nok;
        else
            _firmware.ReceivedBytes += length;
        byte[] payload = new byte[8];
        PayloadWriter writer = new(payload);
        writer.WriteByte((byte)status);
        writer.WriteByte(session);
        // The running total is returned even for a rejected chunk, so the host knows the offset to
        // resend from. The accepted length is zero on rejection.
        writer.WriteUInt32(_firmware.ReceivedBytes);
        writer.WriteUInt16(status == ReceiveStatus.Ok ? length : (ushort)0);
        return payload;
    }

    private byte[] WriteFirmwareStatus()
    {
        // The reply is 16 bytes. The session field reads 0 whenever no update is active.
        byte[] payload = new byte[1 + 1 + sizeof(ushort) + sizeof(uint) * 3 + 1];
        PayloadWriter writer = new(payload);
        writer.WriteByte((byte)_firmware.Status);
        writer.WriteByte(_firmware.IsActive ? _firmware.SessionId : (byte)0);
        writer.WriteUInt16(_firmware.ChunkSize);
        writer.WriteUInt32(_firmware.ReceivedBytes);
        writer.WriteUInt32(_firmware.ImageSize);
        writer.WriteUInt32(_firmware.ReceivedBytes);
        writer.WriteByte((byte)_firmware.Error);
        return payload;
    }

    /// <summary>
    /// Verification only checks that the session matches and the received count equals the
    /// announced image size.
    /// </summary>
    private byte[] FinishFirmware(ref PayloadReader reader)
    {
        byte session = reader.ReadByte();
        FirmwareApplyMode mode = (FirmwareApplyMode)reader.ReadByte();
        if (!_firmware.IsActive || session != _firmware.SessionId || _firmware.ReceivedBytes != _firmware.ImageSize)
        {
            // Any mismatch ends the update as Failed with VerificationFailed, and the host must
            // start a new session.
            _firmware = new FirmwareState { Status = FirmwareUpdateStatus.Failed, Error = FirmwareUpdateError.VerificationFailed };
            return [StatusFailed, (byte)FirmwareUpdateStatus.Failed, (byte)FirmwareUpdateError.VerificationFailed];
        }
        // ActivateImmediately completes at once; any other apply mode leaves the update
        // ReadyToApply, which still counts as active.
        FirmwareUpdateStatus next = mode == FirmwareApplyMode.ActivateImmediately ? FirmwareUpdateStatus.Completed : FirmwareUpdateStatus.ReadyToApply;
        _firmware = new FirmwareState { Status = next };
        return [StatusOk, (byte)next, 0];
    }

    /// <summary>
    /// Holds one firmware update's progress. Status drives IsActive, and the command handlers check
    /// IsActive before starting tests, starting updates or accepting chunks.
    /// </summary>
    private sealed class FirmwareState
    {
        public FirmwareUpdateStatus Status { get; set; } = FirmwareUpdateStatus.Idle;
        public FirmwareUpdateError Error { get; set; } = FirmwareUpdateError.None;
        public byte SessionId { get; set; }
        public ushort ChunkSize { get; set; }
        public uint ImageSize { get; set; }
        public uint ReceivedBytes { get; set; }
        public bool IsActive => Status is FirmwareUpdateStatus.Receiving or FirmwareUpdateStatus.ReadyToApply;
    }

    /// <summary>
    /// Four floats in the same order that the Set commands read them back.
    /// </summary>
    private static byte[] WriteParameters(float target, float maxLeakage, float hold, float timeout)
    {
        byte[] payload = new byte[sizeof(float) * 4];
        PayloadWriter writer = new(payload);
        writer.WriteSingle(target);
        writer.WriteSingle(maxLeakage);
        writer.WriteSingle(hold);
        writer.WriteSingle(timeout);
        return payload;
    }

    private static byte[] WriteUInt16(ushort value)
    {
        byte[] payload = new byte[sizeof(ushort)];
        new PayloadWriter(payload).WriteUInt16(value);
        return payload;
    }

    /// <summary>
    /// Layout: name field, mode byte, the four pressure floats, the four vacuum floats, then the
    /// execution-info field. ReadPreset parses the identical layout, so a preset added or edited
    /// over the wire reads back unchanged.
    /// </summary>
    private static byte[] WritePreset(Preset preset)
    {
        byte[] payload = new byte[ProtocolConstants.PresetNameLength + 1 + sizeof(float) * 8 + ProtocolConstants.ExecutionInfoLength];
        PayloadWriter writer = new(payload);
        writer.WriteAsciiField(preset.Name, ProtocolConstants.PresetNameLength);
        writer.WriteByte((byte)preset.Mode);
        writer.WriteSingle(preset.Pressure.TargetValuePa);
        writer.WriteSingle(preset.Pressure.MaxLeakagePa);
        writer.WriteSingle(preset.Pressure.HoldTimeSeconds);
        writer.WriteSingle(preset.Pressure.TimeoutSeconds);
        writer.WriteSingle(preset.Vacuum.TargetValuePa);
        writer.WriteSingle(preset.Vacuum.MaxLeakagePa);
        writer.WriteSingle(preset.Vacuum.HoldTimeSeconds);
        writer.WriteSingle(preset.Vacuum.TimeoutSeconds);
        writer.WriteAsciiField(preset.ExecutionInfo, ProtocolConstants.ExecutionInfoLength);
        return payload;
    }

    /// <summary>
    /// Reads the same layout that WritePreset writes. PresetAdd and PresetEdit both use it, after
    /// the index for an edit.
    /// </summary>
    private static Preset ReadPreset(ref PayloadReader reader)
    {
        string name = reader.ReadAsciiField(ProtocolConstants.PresetNameLength);
        TestMode mode = (TestMode)reader.ReadByte();
        PressureParameters pressure = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        VacuumParameters vacuum = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        string executionInfo = reader.ReadAsciiField(ProtocolConstants.ExecutionInfoLength);
        return new Preset(name, mode, pressure, vacuum, executionInfo);
    }

    /// <summary>
    /// A finished run frozen into the fixed-interval samples that the result commands serve.
    /// </summary>
    private sealed record StoredResult(string Name, TestResult Result, TestMode Mode, MeasurementSample[] Samples)
    {
        /// <summary>
        /// The device keeps raw samples whatever resolution the app queries, so the lowest one - all the
        /// client keeps as history - is what a stored result returns.
        /// </summary>
        public static StoredResult From(SimulatedRun run)
        {
            // Takes one sample every 0.25 from zero up to the run's Total, capped at 65535 so the
            // count fits a ushort. For example, a Total of 30 gives floor(120) + 1 = 121 samples.
            int count = (int)Math.Min(65_535, Math.Floor(run.Total / SampleIntervalSeconds) + 1);
            MeasurementSample[] samples = new MeasurementSample[count];
            for (int i = 0; i < count; i++)
            {
                double time = i * SampleIntervalSeconds;
                // The sample time is clamped to just under Total, so a final sample that lands
                // exactly on the end still reads inside the run.
                samples[i] = new MeasurementSample((float)time, (float)run.At(Math.Min(time, run.Total - 0.001)).Pressure);
            }
            return new StoredResult(run.Name, run.Result, run.Mode, samples);
        }
    }
}
