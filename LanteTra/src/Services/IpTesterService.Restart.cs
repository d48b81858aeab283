using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalraNo.solmelor;
using CalraNo.solmelor.Simulation;

namespace LanteTra.Services;

// After a firmware update the device installs the image and restarts. Every other poll is paused while
// the device restarts: a quiet time is followed by probing the port every second, three minutes at most.
partial class IpTesterService
{
    /// <summary>
    /// Probing is skipped this long after an update so the device can install the image before
    /// being disturbed.
    /// </summary>
    static readonly TimeSpan RestartQuietTime = TimeSpan.FromSeconds(20);
    static readonly TimeSpan RestartProbeInterval = TimeSpan.FromSeconds(1);
    static readonly TimeSpan RestartTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Non-null while a restart runs; compared by reference so a later restart is never ended by an
    /// older loop.
    /// </summary>
    RestartState? restart;

    public event EventHandler? RestartingChanged;

    /// <summary>True while the device restarts after a firmware update, see <see cref="RestartingChanged"/>.</summary>
    public bool IsDeviceRestarting
    {
        get { lock (stateLock) return restart is not null; }
    }

    /// <summary>True once the quiet time is over and the port probe loop runs.</summary>
    public bool IsRestartProbing
    {
        get { lock (stateLock) return restart?.Probing == true; }
    }

    /// <summary>Time since the restart began.</summary>
    public TimeSpan RestartElapsed
    {
        get { lock (stateLock) return restart?.Elapsed ?? TimeSpan.Zero; }
    }

    void BeginRestart(string portName)
    {
        // The quiet time is skipped for the simulator.
        var quietTime = IpTesterSimulator.IsSimulatedPort(portName) ? TimeSpan.Zero : RestartQuietTime;

        // TickCount64 is monotonic, so the elapsed time is not affected by clock changes.
        var state = new RestartState(portName, Environment.TickCount64);

        CancellationToken token;
        lock (stateLock)
        {
            restart = state;
            // Tied to the watcher token, Stop also cancels the restart wait; without a watcher the
            // wait cannot be cancelled.
            token = cancellation?.Token ?? CancellationToken.None;
        }

        LogService.Instance.Info(LogSource, $"Waiting for the IP Tester on '{portName}' to install the firmware and restart.");
        RestartingChanged?.Invoke(this, EventArgs.Empty);
        // Disconnected after the state is set, so handlers already see IsDeviceRestarting as true.
        SetConnected(null);

        _ = RunRestartAsync(state, quietTime, token);
    }

    void EndRestart(RestartState state)
    {
        lock (stateLock)
        {
            // A stale loop never clears or announces the end of a newer restart.
            if (!ReferenceEquals(restart, state))
                return;

            restart = null;
        }

        RestartingChanged?.Invoke(this, EventArgs.Empty);
    }

    bool IsCurrentRestart(RestartState state)
    {
        lock (stateLock)
            return ReferenceEquals(restart, state);
    }

    async Task RunRestartAsync(RestartState state, TimeSpan quietTime, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(quietTime, cancellationToken).ConfigureAwait(false);

            // Written under the lock because IsRestartProbing reads it from other threads.
            lock (stateLock)
                state.Probing = true;

            LogService.Instance.Info(LogSource, $"Probing the IP Tester on '{state.PortName}' every {RestartProbeInterval.TotalSeconds:0} s.");
            RestartingChanged?.Invoke(this, EventArgs.Empty);

            using var timer = new PeriodicTimer(RestartProbeInterval);
            // The first check runs right after the quiet time, later ones once a second.
            do
            {
                if (!IsCurrentRestart(state))
                    break;

                // Timeout counts from the start of the restart, quiet time included: 20 s quiet
                // leaves about 160 s of probing.
                if (state.Elapsed > RestartTimeout)
                {
                    await GiveUpRestartAsync(state).ConfigureAwait(false);
                    break;
                }

                if (await TryReachRestartedDeviceAsync(state, cancellationToken).ConfigureAwait(false))
                    break;
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Cancelled by Stop: the restart is ended without forgetting the device.
            EndRestart(state);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Waiting for the restarting IP Tester failed.", ex);
            await GiveUpRestartAsync(state).ConfigureAwait(false);
        }
    }

    async Task<bool> TryReachRestartedDeviceAsync(RestartState state, CancellationToken cancellationToken)
    {
        // A session opened during the restart keeps the port, probing waits until it is closed.
        if (IsSessionOpen)
            return false;

        // Reboot phase: while the port is gone nothing is probed. The port may also stay present
        // during the whole restart, then the probe decides.
        if (!IpTesterDiscovery.GetPortNames().Contains(state.PortName, StringComparer.OrdinalIgnoreCase))
        {
            if (!state.PortVanished)
            {
                state.PortVanished = true;
                LogService.Instance.Info(LogSource, $"The IP Tester on '{state.PortName}' is rebooting ({state.Elapsed.TotalSeconds:0} s after the update).");
            }
            return false;
        }

        // Waits for the gate instead of skipping, a running poll only blocks this for one probe.
        await pollGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IpTesterProbeResult probe;
            try
            {
                probe = await IpTesterDiscovery.ProbeAsync(state.PortName, timeout: ProbeTimeout, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The reboot window, every probe attempt may fail while the firmware starts.
                LogService.Instance.Debug(LogSource, $"Probing the restarting IP Tester failed: {ex.Message}");
                return false;
            }

            if (!probe.IsIpTester)
            {
                // Fresh boot after an update often does not answer the probe at once, stay on it.
                LogService.Instance.Debug(LogSource, $"The restarting IP Tester does not answer yet: {probe.Error}");
                return false;
            }

            LogService.Instance.Info(LogSource, $"The IP Tester on '{state.PortName}' is back {state.Elapsed.TotalSeconds:0} s after the firmware update " +
                $"(port {(state.PortVanished ? "re-enumerated" : "stayed present")}).");

            // Refresh the snapshot so the watcher does not treat the returned port as a new one.
            knownPorts = new HashSet<string>(IpTesterDiscovery.GetPortNames(), StringComparer.OrdinalIgnoreCase);
        }
        finally
        {
            pollGate.Release();
        }

        // Ended before connecting so the watcher sees the restart over once the device is
        // reported.
        EndRestart(state);
        SetConnected(state.PortName);
        return true;
    }

    async Task GiveUpRestartAsync(RestartState state)
    {
        LogService.Instance.Warning(LogSource, $"The IP Tester on '{state.PortName}' did not come back within {RestartTimeout.TotalSeconds:0} s after the firmware update.");
        // Forgotten so the next watcher poll probes the port from scratch.
        await ForgetDeviceAsync(state.PortName).ConfigureAwait(false);
        EndRestart(state);
    }

    sealed class RestartState(string portName, long startedAt)
    {
        long startedAt = startedAt;

        public string PortName { get; } = portName;

        /// <summary>
        /// Wraps only after hundreds of millions of years, so the subtraction stays positive.
        /// </summary>
        public TimeSpan Elapsed => TimeSpan.FromMilliseconds(Environment.TickCount64 - startedAt);

        public bool Probing { get; set; }

        public bool PortVanished { get; set; }
    }
}
