using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalraNo.solmelor;
using CalraNo.solmelor.Models;
using CalraNo.solmelor.Simulation;
using LanteTra.Models.IpTester;

namespace LanteTra.Services;

public sealed partial class IpTesterService
{
    /// <summary>
    /// Single shared instance, the constructor is private so every caller sees the same watcher,
    /// session and restart state.
    /// </summary>
    public static IpTesterService Instance { get; } = new();
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(500);

    static readonly TimeSpan StatusPollInterval = TimeSpan.FromMilliseconds(500);

    const string LogSource = "IPTester";

    /// <summary>
    /// Serializes port probing, session opening, restart probing and changes to knownPorts, one
    /// holder at a time.
    /// </summary>
    readonly SemaphoreSlim pollGate = new(1, 1);
    /// <summary>
    /// Guards connectedPortName, cancellation, client, lastStatus, statusCancellation and restart,
    /// held only for short reads and writes, never across an await.
    /// </summary>
    readonly Lock stateLock = new();

    CancellationTokenSource? cancellation;
    string? connectedPortName;
    /// <summary>
    /// Snapshot of the port names seen by the last poll, compared case-insensitively, so only new
    /// ports are probed unless they look like IP Tester hardware.
    /// </summary>
    HashSet<string> knownPorts = new(StringComparer.OrdinalIgnoreCase);

    IpTesterService()
    {
    }

    public event EventHandler<IpTesterConnectionEventArgs>? ConnectionChanged;

    /// <summary>True while a validated IP Tester is attached.</summary>
    public bool IsConnected => ConnectedPortName is not null;

    /// <summary>Port name of the attached device, <c>null</c> if none.</summary>
    public string? ConnectedPortName
    {
        get { lock (stateLock) return connectedPortName; }
    }

    /// <summary>False on unsupported platforms, all serial port access stays disabled there.</summary>
    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>Always false, the simulated IP Tester is not available in this build.</summary>
    public static bool IsDemoModeAvailable => false;

    // Demo mode that is not available in this build never applies, even with the saved setting on.
    static bool IsDemoModeEnabled => IsDemoModeAvailable && SettingsService.Instance.Settings.IpTesterDemoModeEnabled;

    public void Start()
    {
        if (!IsSupported)
        {
            LogService.Instance.Info(LogSource, "IP Tester support is limited to Windows and macOS, watcher not started.");
            return;
        }

        if (IsDemoModeEnabled)
            EnsureDemoContent();

        // The simulator tracks the saved setting.
        IpTesterSimulator.Instance.SetEnabled(IsDemoModeEnabled);

        // A second Start while the watcher runs returns here, so only one watch loop ever exists
        // until Stop clears the source.
        lock (stateLock)
        {
            if (cancellation is not null)
                return;

            cancellation = new CancellationTokenSource();
        }

        // Fire and forget, WatchAsync catches everything itself.
        _ = WatchAsync(cancellation.Token);
    }

    /// <summary>
    /// Applies the demo mode setting saved just now.
    /// </summary>
    public void ApplyDemoMode()
    {
        if (!IsDemoModeAvailable)
            return; // The demo mode is off in this build, see IsDemoModeAvailable.

        var enabled = IsDemoModeEnabled;
        if (enabled)
            EnsureDemoContent();

        IpTesterSimulator.Instance.SetEnabled(enabled);
        LogService.Instance.Info(LogSource, enabled ? "IP Tester simulator plugged in." : "IP Tester simulator unplugged.");

        // Unplugging only disconnects the simulator, detecting a real device stays with the next poll.
        if (!enabled)
        {
            // Runs without awaiting, errors are logged inside.
            _ = DetachSimulatorAsync();
            return;
        }

        // Probe right away instead of waiting for the next scheduled poll.
        _ = PollNowAsync();
    }

    async Task PollNowAsync()
    {
        try
        {
            await PollAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Probing the simulated IP Tester failed.", ex);
        }
    }

    /// <summary>
    /// Only acts when the connected port is the simulated one, a real device attached meanwhile
    /// stays connected.
    /// </summary>
    async Task DetachSimulatorAsync()
    {
        try
        {
            if (!IpTesterSimulator.IsSimulatedPort(ConnectedPortName))
                return;

            await CloseSessionAsync().ConfigureAwait(false);
            // The simulated port name is forgotten, so the next poll probes it again as a new
            // port.
            await ForgetDeviceAsync("SIM-IPTESTER").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Detaching the simulated IP Tester failed.", ex);
        }
    }

    public void Stop()
    {
        CancellationTokenSource? tokenSource;
        // The source is taken out under the lock and cancelled outside it, so a Start right after
        // gets a fresh one.
        lock (stateLock)
        {
            tokenSource = cancellation;
            cancellation = null;
        }

        tokenSource?.Cancel();
        tokenSource?.Dispose();
    }

    async Task WatchAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(PollInterval);
            // The first poll runs only after one full interval of 2 s, not at once.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                await PollAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stopped on shutdown.
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "The IP Tester watcher stopped unexpectedly.", ex);
        }
    }

    /// <summary>
    /// Waits for the gate without a timeout, so it can block behind a running probe of up to
    /// ProbeTimeout per candidate.
    /// </summary>
    async Task ForgetDeviceAsync(string portName)
    {
        await pollGate.WaitAsync().ConfigureAwait(false);
        try
        {
            knownPorts.Remove(portName);
        }
        finally
        {
            pollGate.Release();
        }

        // Raised outside the gate so handlers can call back into the service without waiting on
        // it.
        SetConnected(null);
    }

    async Task CheckSessionPortAsync()
    {
        var sessionPort = SessionPortName;
        if (sessionPort is null)
            return;

        // Compared case-insensitively, the same way knownPorts and SetConnected compare names.
        var ports = IpTesterDiscovery.GetPortNames();
        if (ports.Contains(sessionPort, StringComparer.OrdinalIgnoreCase))
            return;

        LogService.Instance.Warning(LogSource, $"The IP Tester on '{sessionPort}' was removed while a session was open.");
        await CloseSessionAsync().ConfigureAwait(false);
        await ForgetDeviceAsync(sessionPort).ConfigureAwait(false);
    }

    async Task PollAsync(CancellationToken cancellationToken)
    {
        // A closed session is not detected here while the port stays present, only its removal is.
        if (IsSessionOpen)
        {
            // The background poll owns the port while a session is open. It checks whether the
            // connected port is still there, otherwise the session and every button stay stale
            // forever the moment the USB cable is pulled.
            try
            {
                await CheckSessionPortAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogService.Instance.Error(LogSource, "Checking the session port failed.", ex);
            }
            return;
        }

        // Nothing runs while the device restarts for a firmware update.
        if (IsDeviceRestarting)
            return;

        // Session opening and device restarts share the gate, a probe never interleaves with one.
        if (!await pollGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return;

        try
        {
            // Someone could have opened a session while this poll waited for the gate.
            if (IsSessionOpen || IsDeviceRestarting)
                return;

            var candidates = IpTesterDiscovery.GetCandidatePorts();
            var currentPorts = new HashSet<string>(IpTesterDiscovery.GetPortNames(), StringComparer.OrdinalIgnoreCase);

            var currentName = ConnectedPortName;
            // The attached device vanished: the snapshot is refreshed before disconnecting so the
            // port is new again if it returns.
            if (currentName is not null && !currentPorts.Contains(currentName))
            {
                // Taking the whole current set means a port that reappears later counts as new and
                // is probed.
                knownPorts = currentPorts;
                SetConnected(null);
                return;
            }

            if (currentName is null)
            {
                // New ports are probed, and ports that look like IP Tester hardware are probed every time.
                foreach (var candidate in candidates.Where(port => !knownPorts.Contains(port.PortName) || IsIpTesterHardware(port)))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each probe can take up to 500 ms, many candidates stretch one poll past the
                    // 2 s interval, the periodic timer then skips missed ticks.
                    var probe = await IpTesterDiscovery.ProbeAsync(candidate, timeout: ProbeTimeout, cancellationToken: cancellationToken).ConfigureAwait(false);
                    if (probe.IsIpTester)
                    {
                        // The snapshot is stored before SetConnected so a poll after the event
                        // sees the new port as known.
                        knownPorts = currentPorts;
                        SetConnected(candidate.PortName);
                        return;
                    }

                    // Logged only for ports that were not known before.
                    if (!knownPorts.Contains(candidate.PortName))
                        LogService.Instance.Info(LogSource, $"Port '{candidate.DisplayName}' is not an IP Tester: {probe.Error}");
                }
            }

            // Also reached with a connected device, keeping the snapshot current without probing
            // anything.
            knownPorts = currentPorts;
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes to the caller, WatchAsync treats it as a shutdown.
            throw;
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Polling the serial ports failed.", ex);
        }
        finally
        {
            pollGate.Release();
        }
    }

    /// <summary>
    /// Hardware match by the library hint or by a known USB vendor and product pair; both ids are
    /// needed for the pair check.
    /// </summary>
    static bool IsIpTesterHardware(SerialPortInfo port) =>
        port.LooksLikeIpTester
        || (port.VendorId.HasValue
            && port.ProductId.HasValue
            && IpTesterDiscovery.KnownUsbIds.Contains((port.VendorId.Value, port.ProductId.Value)));

    void SetConnected(string? portName)
    {
        lock (stateLock)
        {
            // Repeated reports of the same state, ignoring case, raise no event and write no log.
            if (string.Equals(connectedPortName, portName, StringComparison.OrdinalIgnoreCase))
                return;

            connectedPortName = portName;
        }

        if (portName is null)
            LogService.Instance.Info(LogSource, "IP Tester disconnected.");
        else
            LogService.Instance.Info(LogSource, $"IP Tester detected on '{portName}'.");

        // Raised outside the lock, on whichever thread ran the poll, handlers have to marshal to
        // the UI themselves.
        ConnectionChanged?.Invoke(this, new IpTesterConnectionEventArgs(portName is not null, portName));
    }

    void EnsureDemoContent()
    {
        // Loaded once per process; the flag is set before loading, so a failed load is not
        // retried.
        if (demoContentLoaded)
            return;

        demoContentLoaded = true;

        try
        {
            // Most BELRITO presets are on the device, with a few missing.
            IReadOnlyList<IpTesterPresetInfo> official = IpTesterPresetService.Instance.OfficialPresets;
            var onDevice = official
                .Where((_, index) => index % DemoMissingPresetInterval != DemoMissingPresetOffset)
                .Select(preset => preset.ToPreset())
                .ToList();

            if (onDevice.Count == 0)
            {
                LogService.Instance.Warning(LogSource, "No BELRITO presets available, the IP Tester simulator keeps its default content.");
                return;
            }

            // The results take their name, mode and pressures from a stored preset, the date is part of the name.
            var today = DateTime.Now;
            var results = demoRuns.Select((run, index) =>
                {
                    // With a stride of 7 and 30 presets on the device, results 0 to 4 use presets
                    // 0, 7, 14, 21 and 28.
                    var preset = onDevice[(index * DemoResultPresetStride) % onDevice.Count];
                    return new SimulatedResult(
                        $"{today.AddDays(-run.DaysAgo):yyyy_MM_dd}_{preset.Name}",
                        preset.Mode,
                        preset.Pressure,
                        preset.Vacuum,
                        run.LeakRateMbarPerSec);
                })
                .ToList();

            IpTesterSimulator.Instance.LoadContent(onDevice, results);
            LogService.Instance.Info(LogSource, $"IP Tester simulator loaded with {onDevice.Count} of {official.Count} BELRITO presets and {results.Count} results.");
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Loading the content of the IP Tester simulator failed.", ex);
        }
    }
}
