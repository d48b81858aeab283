using System.Collections.Concurrent;

using CalraNo.telrebex.RDM;

namespace CalraNo.telrebex;

/// <summary>
/// Regularly pings every known device with a cheap <c>DMX_START_ADDRESS</c> read in the background
/// and raises <see cref="DeviceConnectionChanged" /> only when a device's reachability actually
/// changes: it went missing for a configured number of consecutive pings, or it is reachable again.
/// </summary>
/// <param name="rdmOperation">The RDM operation used to send the pings.</param>
/// <param name="interval">Delay between two ping cycles. Defaults to <c>1000 ms</c>.</param>
/// <param name="failureThreshold">
/// Number of consecutive unanswered pings before a device is declared offline. Defaults to
/// <c>3</c>.
/// </param>
public sealed class ArtNetDeviceKeepAliveOperation(
    ArtNetRdmOperation rdmOperation,
    TimeSpan? interval = null,
    int failureThreshold = 3
) : ArtNetOperation
{
    private const string LogSource = "DeviceKeepAlive";

    private readonly ArtNetRdmOperation _rdmOperation = rdmOperation ?? throw new ArgumentNullException(nameof(rdmOperation));
    /// <summary>
    /// A concurrent dictionary, because the background cycle writes while callers of IsOnline and
    /// GetConsecutiveFailures read from other threads.
    /// </summary>
    private readonly ConcurrentDictionary<RdmUid, DeviceState> _states = new();
    private Task? _cycleTask;
    /// <summary>
    /// MinValue makes the very first tick start a cycle immediately.
    /// </summary>
    private DateTimeOffset _lastCycleAt = DateTimeOffset.MinValue;

    /// <summary>Delay between two ping cycles. Defaults to <c>1000 ms</c>.</summary>
    public TimeSpan Interval { get; set; } = interval ?? TimeSpan.FromSeconds(1);

    /// <summary>
    /// Timeout of a single ping. Short on purpose so an unreachable device does not delay the whole
    /// cycle. Defaults to <c>800 ms</c>.
    /// </summary>
    public TimeSpan PingTimeout { get; set; } = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Number of consecutive pings a device has to miss before it is declared offline. Must be at
    /// least <c>1</c>; <c>3</c> by default, so short hiccups do not flap the connection state.
    /// </summary>
    public int FailureThreshold { get; set; } = failureThreshold >= 1
        ? failureThreshold
        : throw new ArgumentOutOfRangeException(nameof(failureThreshold), "At least one failed ping is required.");

    /// <summary>
    /// Suspends the pings for an extended period - for example to stop permanently-offline
    /// fixtures from occupying the port.
    /// </summary>
    public bool IsPaused { get; set; }

    /// <summary>
    /// Raised once a device has been missing for <see cref="FailureThreshold" /> consecutive pings
    /// (<see cref="ArtNetDeviceConnectionState.IsOnline" /> is <see langword="false" />), and
    /// again as soon as it is reachable again (<see langword="true" />).
    /// </summary>
    public event EventHandler<ArtNetDeviceConnectionState>? DeviceConnectionChanged;

    /// <summary>
    /// Whether the device is currently considered online. Unknown devices are assumed online - only
    /// a device that positively went missing counts as offline.
    /// </summary>
    public bool IsOnline(RdmUid uid) => !_states.TryGetValue(uid, out var state) || state.IsOnline;

    /// <summary>
    /// Number of consecutive unanswered pings of the device. <c>0</c> once it answered the most
    /// recent ping, and for unknown devices.
    /// </summary>
    public int GetConsecutiveFailures(RdmUid uid) => _states.TryGetValue(uid, out var state) ? state.Failures : 0;

    /// <summary>
    /// Forgets the ping state of all known devices. Useful when the devices bound to the runtime
    /// have changed.
    /// </summary>
    public void Reset() => _states.Clear();

    /// <inheritdoc />
    public override ValueTask StopAsync(CancellationToken cancellationToken)
    {
        // The running cycle is only dropped, not awaited. It can still write state after the clear
        // until the token passed to TickAsync is cancelled.
        _cycleTask = null;
        _states.Clear();
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override ValueTask TickAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
    {
        // A new cycle starts only after the previous one finished, so two cycles never ping
        // concurrently and never race on the same device state.
        if (IsPaused || _cycleTask is { IsCompleted: false }) return ValueTask.CompletedTask;

        var now = DateTimeOffset.UtcNow;
        // The interval is measured from the start of the previous cycle, not its end. A cycle
        // longer than Interval is therefore followed immediately by the next one on the first tick
        // after it completes.
        if (now - _lastCycleAt < Interval) return ValueTask.CompletedTask;
        _lastCycleAt = now;

        // The ping waits for the device's answer. Do not block the runtime's heartbeat until
        // everything is done - run the cycle in the background, one request at a time.
        _cycleTask = Task.Run(() => RunCycleAsync(runtime, cancellationToken), cancellationToken);
        return ValueTask.CompletedTask;
    }

    private async Task RunCycleAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
    {
        foreach (var device in runtime.Devices)
        {
            // Pausing takes effect between devices. A ping already in flight still completes and
            // is recorded.
            if (cancellationToken.IsCancellationRequested || IsPaused) return;

            // Skip busy devices so a longer conversation is not disturbed.
            if (runtime.PortActivity.IsBusy(device)) continue;

            bool answered;
            try
            {
                var address = await _rdmOperation.GetDmxStartAddressAsync(device, timeout: PingTimeout, cancellationToken: cancellationToken).ConfigureAwait(false);
                // A null address is treated as no answer, the same as a thrown error.
                answered = address is not null;
            }
            catch (OperationCanceledException)
            {
                // Stopped - abort the cycle silently, it is not relevant.
                return;
            }
            catch (Exception exception)
            {
                ArtNetLog.Debug(LogSource, $"Ping of {device.Uid} failed: {exception.Message}.");
                answered = false;
            }

            // The busy check is repeated because the device may have become busy while the ping
            // was in flight. An answer lost to that conversation must not count as a missed ping.
            if (runtime.PortActivity.IsBusy(device)) continue;
            UpdateState(device.Uid, answered);
        }
    }

    private void UpdateState(RdmUid uid, bool answered)
    {
        // A device with no entry starts as online with zero failures, so the first missed ping
        // counts as failure 1 and an unknown device is never reported as "back online".
        var previous = _states.TryGetValue(uid, out var current) ? current : new DeviceState(IsOnline: true, Failures: 0);
        // With the default threshold 3, failures go 1, 2, 3 and IsOnline turns false on the third.
        // Every later miss keeps counting up without raising the event again, and one answer
        // resets the count to 0.
        var updated = answered
            ? new DeviceState(IsOnline: true, Failures: 0)
            : new DeviceState(IsOnline: previous.Failures + 1 < FailureThreshold, Failures: previous.Failures + 1);
        _states[uid] = updated;

        // Only a flip of IsOnline raises the event. Plain changes to the failure count are stored
        // silently.
        if (updated.IsOnline == previous.IsOnline) return;

        ArtNetLog.Info(LogSource, updated.IsOnline
            ? $"Device {uid} is reachable again."
            : $"Device {uid} did not answer {updated.Failures} ping(s) in a row, connection lost.");
        DeviceConnectionChanged?.Invoke(this, new ArtNetDeviceConnectionState(uid, updated.IsOnline, updated.Failures));
    }

    private readonly record struct DeviceState(bool IsOnline, int Failures);
}
