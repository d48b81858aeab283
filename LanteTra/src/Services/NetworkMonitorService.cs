using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using CalraNo.telrebex;

namespace LanteTra.Services;

/// <summary>
/// Watches the device's IP settings for changes while the application is running —
/// switching the Wi-Fi on or off, swapping the subnet or the network altogether.
/// </summary>
public sealed class NetworkMonitorService
{
    private const string LogSource = "NetworkMonitor";

    /// <summary>
    /// Created lazily so nothing subscribes to system events until first used.
    /// </summary>
    private static readonly Lazy<NetworkMonitorService> LazyInstance =
        new Lazy<NetworkMonitorService>(() => new NetworkMonitorService());

    // Polling is what makes this work. The usual address changes (Wi-Fi joining, a new
    // DHCP lease, a radio switching off) are reported by the .NET availability events. Some platforms or
    // Wi-Fi implementations still update the interface list before or without raising those events,
    // so the application checks its own interface signature in the background.
    private static readonly TimeSpan FastPollInterval = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan SlowPollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(300);

    private CancellationTokenSource? _pollCancellation;
    private Task? _pollTask;
    private bool _isRunning;
    private bool _useFastPolling;
    private readonly object _gate = new object();
    /// <summary>
    /// Empty until Start builds the first signature, so changes before Start are never reported.
    /// </summary>
    private string _signature = string.Empty;
    private DateTimeOffset _lastEvaluation = DateTimeOffset.MinValue;

    private NetworkMonitorService() { }

    public static NetworkMonitorService Instance => LazyInstance.Value;

    public bool IsRunning
    {
        get { lock (_gate) { return _isRunning; } }
    }

    /// <summary>
    /// Raised when the adapters or their addresses change. Never raised on a UI thread.
    /// The handler does not have to worry about order or repeats.
    /// </summary>
    public event EventHandler? InterfacesChanged;

    public void Start()
    {
        lock (_gate)
        {
            if (_isRunning) return;
            _isRunning = true;
            // Taken as the baseline before subscribing, so the first event compares against the
            // state at start.
            _signature = BuildSignature();

            NetworkChange.NetworkAddressChanged += OnSystemNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnSystemNetworkAvailabilityChanged;
            NetworkInterfaceManager.PlatformInterfacesChanged += OnPlatformInterfacesChanged;

            StartPollLoop();
        }

        LogService.Instance.Debug(LogSource, "Network interface monitoring started.");
    }

    public void Stop()
    {
        CancellationTokenSource? cancellation;
        lock (_gate)
        {
            if (!_isRunning) return;
            _isRunning = false;

            NetworkChange.NetworkAddressChanged -= OnSystemNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnSystemNetworkAvailabilityChanged;
            NetworkInterfaceManager.PlatformInterfacesChanged -= OnPlatformInterfacesChanged;

            cancellation = _pollCancellation;
            _pollCancellation = null;
            // Cleared under the lock; the old loop ends on cancellation and disposes its own token
            // source in the continuation.
            _pollTask = null;
        }

        // Cancelled outside the lock, since cancellation callbacks may run synchronously.
        cancellation?.Cancel();
        LogService.Instance.Debug(LogSource, "Network interface monitoring stopped.");
    }

    /// <summary>
    /// Polls more aggressively while enabled, when a changed address is most relevant.
    /// Otherwise the normal network monitoring interval is sufficient.
    /// </summary>
    public void SetFastPolling(bool enabled)
    {
        lock (_gate)
        {
            if (_useFastPolling == enabled) return;
            _useFastPolling = enabled;
            if (!_isRunning) return;

            // Swaps in a new loop with the other interval; the old one exits via
            // OperationCanceledException.
            var oldCancellation = _pollCancellation;
            _pollCancellation = null;
            _pollTask = null;
            oldCancellation?.Cancel();

            StartPollLoop();
        }
    }

    /// <summary>
    /// Lets a change that the application already processed be ignored by later signatures.
    /// </summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            // Rebuilding the baseline means the next Evaluate sees no difference for the change
            // already handled.
            _signature = BuildSignature();
        }
    }

    // --- Event triggers ----------------------------------------------------------------

    private void OnSystemNetworkChanged(object? sender, EventArgs e) => ScheduleEvaluation();

    private void OnSystemNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => ScheduleEvaluation();

    private void OnPlatformInterfacesChanged(object? sender, EventArgs e) => ScheduleEvaluation();

    private void ScheduleEvaluation()
    {
        // Android and iOS can fire twice in quick succession (new address, then default route),
        // and the adapter may still be coming up for a moment afterwards. Re-check after a grace
        // period and only report if the picture is still different.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DebounceDelay).ConfigureAwait(false);
                Evaluate();
            }
            catch (Exception ex)
            {
                LogService.Instance.Debug(LogSource, $"Evaluation failed: {ex.Message}");
            }
        });
    }

    private async Task PollAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(interval);
            // WaitForNextTickAsync returns false only after the timer is disposed; cancellation
            // surfaces as OperationCanceledException.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                Evaluate();
            }
        }
        catch (OperationCanceledException)
        {
            // Stop() or an intentional polling cycle change.
        }
        catch (Exception ex)
        {
            LogService.Instance.Debug(LogSource, $"Polling failed: {ex.Message}");
        }
    }

    private void StartPollLoop()
    {
        var cancellation = new CancellationTokenSource();
        _pollCancellation = cancellation;
        var token = cancellation.Token;
        var interval = _useFastPolling ? FastPollInterval : SlowPollInterval;

        // Task.Run prevents a platform-specific interface provider from executing synchronously
        // on the UI thread when the monitoring starts.
        _pollTask = Task.Run(() => PollAsync(interval, token), token).ContinueWith(_ => cancellation.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    // --- Change evaluation -------------------------------------------------------------

    private void Evaluate()
    {
        string current;
        try
        {
            current = BuildSignature();
        }
        catch (Exception ex)
        {
            // At least one platform-specific interface provider can report an unexpected error.
            // The monitoring task must therefore never become faulted unobserved.
            LogService.Instance.Debug(LogSource, $"Enumerating interfaces failed: {ex.Message}");
            return;
        }

        lock (_gate)
        {
            // A signature built before Stop is dropped here, so no event is raised after stopping.
            if (!_isRunning || current == _signature) return;

            // Never report faster than the debounce interval, and only ever move the recorded
            // picture forward in the same lock so two evaluations cannot report the same change.
            var now = DateTimeOffset.UtcNow;
            // A change inside this window is not recorded, so the next poll or event still sees it
            // and reports it later.
            if (now - _lastEvaluation < DebounceDelay) return;
            _lastEvaluation = now;
            _signature = current;
        }

        LogService.Instance.Info(LogSource, $"Network interfaces changed: {current}");

        try
        {
            InterfacesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // A broken subscriber must not take the monitoring thread down with it.
            LogService.Instance.Error(LogSource, "Interface change handler failed.", ex);
        }
    }

    /// <summary>
    /// Everything that decides which addresses are selectable: name, address and mask.
    /// If none of those changed, no <see cref="InterfacesChanged"/> event is raised.
    /// </summary>
    private static string BuildSignature()
    {
        var interfaces = ArtNetService.GetAvailableInterfaces();

        // Sorted so the same adapters in a different enumeration order give the same signature.
        return string.Join(";", interfaces
            .Select(i => $"{i.Name}|{i.IPAddress}|{i.Mask}")
            .OrderBy(s => s, StringComparer.Ordinal));
    }
}
