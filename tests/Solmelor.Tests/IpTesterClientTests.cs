using CalraNo.solmelor;
using CalraNo.solmelor.Models;
using CalraNo.solmelor.Protocol;
using CalraNo.solmelor.Simulation;
using Xunit;

namespace Solmelor.Tests;

/// <summary>
/// The IP tester jobs through IpTesterClient against the simulated device on port "SIM-IPTESTER".
/// The simulator is one shared device, so these tests stay in one class (run one after another).
/// </summary>
public sealed class IpTesterClientTests : IDisposable
{
    private readonly IpTesterClient client;

    public IpTesterClientTests()
    {
        // Enabled before the client opens, so the simulated port exists when Open runs.
        IpTesterSimulator.Instance.SetEnabled(true);
        // A 2 s timeout keeps a hung exchange from stalling the run.
        client = new IpTesterClient(IpTesterSimulator.PortName) { Timeout = TimeSpan.FromSeconds(2) };
        client.Open();
    }

    /// <summary>
    /// xUnit builds a new instance per test, so every test opens and closes its own client.
    /// </summary>
    public void Dispose() => client.Dispose();

    [Fact]
    public async Task Discovery_finds_the_simulator_and_its_status_reads_idle()
    {
        SerialPortInfo port = Assert.Single(IpTesterDiscovery.GetCandidatePorts(), p => p.PortName == IpTesterSimulator.PortName);
        Assert.True(port.LooksLikeIpTester);
        Assert.Contains(((ushort)port.VendorId!, (ushort)port.ProductId!), IpTesterDiscovery.KnownUsbIds);
        Assert.True((await IpTesterDiscovery.ProbeAsync(port, timeout: TimeSpan.FromSeconds(2))).IsIpTester);

        DeviceStatusSnapshot status = await client.GetStatusAsync();
        Assert.Equal((DeviceStatus.Idle, 0f), (status.Status, status.CurrentPressurePa));
        Assert.NotEqual(0, status.SessionId);
    }

    [Fact]
    public async Task Presets_are_listed_written_read_and_deleted()
    {
        // New presets are appended, so the one added next lands at index count.
        int count = (await client.GetAllPresetsAsync()).Count;
        Preset preset = new("UNIT PRESET", TestMode.Pressure, new PressureParameters(12_000f, 600f, 20f, 9f), VacuumParameters.Zero, "Close the glands.");
        Assert.Equal(ReceiveStatus.Ok, await client.AddPresetAsync(preset));
        Assert.Equal(preset, await client.GetPresetAsync((byte)count));

        Preset edited = preset with { Name = "UNIT PRESET 2", Mode = TestMode.Vacuum, Vacuum = new VacuumParameters(-8_000f, 400f, 15f, 6f) };
        Assert.Equal(ReceiveStatus.Ok, await client.EditPresetAsync((byte)count, edited));
        Assert.Equal(edited, (await client.GetAllPresetsAsync())[count]);

        Assert.Equal(ReceiveStatus.Ok, await client.DeletePresetAsync((byte)count));
        Assert.Equal(count, await client.GetPresetCountAsync());
        // After the delete, index count is past the end again, so a second delete is refused.
        Assert.Equal(ReceiveStatus.Nok, await client.DeletePresetAsync((byte)count));
    }

    [Fact]
    public async Task A_pressure_test_runs_to_a_stored_result_with_its_samples()
    {
        PressureParameters parameters = new(2_000f, 100f, 0.5f, 1f);
        Assert.Equal(ReceiveStatus.Ok, await client.SetPressureParametersAsync(parameters));
        Assert.Equal(parameters, await client.GetPressureParametersAsync());
        Assert.Equal(ReceiveStatus.Ok, await client.StartTestAsync(TestMode.Pressure, "UNIT_RUN"));

        // Build-up 1 s, settling 3 s, hold 0.5 s; the status goes from building pressure back to idle.
        List<DeviceStatus> seen = [];
        // A 15 s deadline leaves ample margin over the 4.5 s run.
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            DeviceStatus status = (await client.GetStatusAsync()).Status;
            // Only changes of status are kept. The sequence then does not depend on how many polls
            // fall in each phase.
            if (seen.Count == 0 || seen[^1] != status) seen.Add(status);
            if (status == DeviceStatus.Idle) break;
            await Task.Delay(50);
        }
        Assert.Equal([DeviceStatus.Pressuring, DeviceStatus.Stabilize, DeviceStatus.Hold, DeviceStatus.Idle], seen);

        // The newest result is the last one stored.
        byte last = (byte)(await client.GetResultCountAsync() - 1);
        (TestResultInfo info, IReadOnlyList<MeasurementSample> samples) = await client.DownloadResultAsync(last);
        // 19 samples from 0 s to 4.5 s is consistent with one sample every 0.25 s: 4.5 / 0.25 + 1
        // = 19.
        Assert.Equal(("UNIT_RUN", TestResult.Ok, TestMode.Pressure, (ushort)19), (info.Name, info.Result, info.Mode, info.TotalSampleCount));
        Assert.Equal(19, samples.Count);
        Assert.Equal(new MeasurementSample(0f, 0f), samples[0]);
        Assert.Equal(4.5f, samples[^1].TimeSeconds);
        // The peak may overshoot the 2,000 target by at most 2%.
        Assert.InRange(samples.Max(s => s.PressurePa), 2_000f, 2_040f);
    }

    [Fact]
    public async Task The_error_log_is_read_and_an_entry_deleted()
    {
        IReadOnlyList<DeviceErrorEntry> errors = await client.GetAllErrorsAsync();
        // The simulator starts with a seeded error log, and its first entry is known.
        Assert.Equal(new DeviceErrorEntry(IpTesterErrorCode.PressureBuildTimeout, 312, 0, "Pressure build timeout"), errors[0]);

        Assert.Equal(ReceiveStatus.Ok, await client.DeleteErrorAsync(0));
        Assert.Equal(errors.Count - 1, await client.GetErrorCountAsync());
        // Deleting entry 0 shifts the later entries down by one.
        Assert.Equal(errors[1], await client.GetErrorAsync(0));
    }

    [Fact]
    public async Task A_firmware_update_transfers_in_chunks_and_completes()
    {
        byte[] image = new byte[2_500];
        // A fixed seed keeps the image identical on every run.
        new Random(7).NextBytes(image);
        List<FirmwareUpdateProgress> progress = [];

        // 2,500 bytes in 1,024-byte chunks gives three transfers: 1,024, 1,024 and 452. That is
        // why Transferring reports 1,024, 2,048 and 2,500.
        FirmwareUpdateResult result = await client.UpdateFirmwareAsync(image, FirmwareApplyMode.ActivateImmediately, 1024, new SyncProgress<FirmwareUpdateProgress>(progress.Add));

        Assert.Equal(new FirmwareUpdateResult(ReceiveStatus.Ok, FirmwareUpdateStatus.Completed, FirmwareUpdateError.None), result);
        Assert.Equal([FirmwareUpdatePhase.Starting, FirmwareUpdatePhase.Transferring, FirmwareUpdatePhase.Transferring, FirmwareUpdatePhase.Transferring, FirmwareUpdatePhase.Finishing, FirmwareUpdatePhase.Completed],
            progress.Select(p => p.Phase));
        Assert.Equal([0L, 1024L, 2048L, 2500L, 2500L, 2500L], progress.Select(p => p.Transferred));
        Assert.Equal(FirmwareUpdateStatus.Completed, (await client.GetFirmwareUpdateStatusAsync()).Status);
    }

    [Fact]
    public async Task A_response_with_a_bad_crc_raises_a_protocol_error()
    {
        await client.GetStatusAsync();
        // The bytes are copied, so corrupting them leaves the client's own buffer untouched.
        byte[] frame = client.LastResponseBytes!.ToArray();
        frame[8] ^= 0x01; // first payload byte

        IpTesterProtocolException error = Assert.Throws<IpTesterProtocolException>(() => FrameCodec.Parse(frame));
        Assert.StartsWith("CRC error", error.Message);
    }

    /// <summary>Reports on the caller's thread, so the list is complete when the update returns.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
