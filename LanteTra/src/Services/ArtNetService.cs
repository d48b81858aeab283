using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CalraNo.telrebex;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;
using LanteTra.Models;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.Services;

/// <summary>
/// Singleton wrapper around the CalraNo.telrebex library. Owns the Art-Net runtime and
/// the RDM discovery operation, exposes the discovered ports and devices as display snapshots,
/// provides RDM commands (identify, DMX patch, personality), and bridges the library's
/// background threads to the UI through the <see cref="DiscoveryChanged"/> event.
/// </summary>
public sealed partial class ArtNetService
{
    /// <summary>
    /// This is a manufacturer-specific PID that returns the serial as a single 4-byte big-endian
    /// value. The demo path answers with the UID's device ID instead.
    /// </summary>
    public const ushort SerialNumberPid = 0x846D;

    private const string LogSource = "ArtNetService";
    private const int DetailQueryAttempts = 3;
    /// <summary>
    /// DEVICE_INFO is sent once per attempt here, because the outer detail loop already retries
    /// DetailQueryAttempts times with its own delays.
    /// </summary>
    private const int DeviceInfoRequestAttempts = 1;
    /// <summary>
    /// With one upload per port, devices sharing a port receive firmware one after another.
    /// EnsureUploadOperationLimits compares against this value as well.
    /// </summary>
    private const int MaxFirmwareUploadsPerPort = 1;

    private static readonly Lazy<ArtNetService> LazyInstance = new(() => new ArtNetService());

    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    private readonly SemaphoreSlim _reevaluateLock = new(1, 1);
    private int _detailGeneration;

    /// <summary>
    /// UID the controller announces itself with. It mirrors the manufacturer ID the package
    /// uses for its auto-generated controller UIDs.
    /// </summary>
    private readonly RdmUid _controllerUid = CreateControllerUid();

    private readonly ConcurrentDictionary<RdmUid, ArtNetDeviceDetails> _deviceDetails = new();
    private readonly ConcurrentDictionary<RdmUid, byte> _detailQueries = new();
    private readonly ConcurrentDictionary<RdmUid, DateTimeOffset> _detailRetries = new();
    /// <summary>
    /// Keyed by manufacturer, model and software version, this holds reads that are currently
    /// running, not finished lists. Entries are removed when the awaiting call completes.
    /// </summary>
    private readonly ConcurrentDictionary<PersonalityCacheKey, Lazy<Task<IReadOnlyList<DmxPersonality>?>>> _personalityReads = new();

    private ArtNetRuntime? _runtime;
    private ArtNetRdmOperation? _rdmOperation;
    private ArtNetFtcUploadOperation? _ftcUploadOperation;
    private ArtNetDeviceKeepAliveOperation? _keepAliveOperation;

    private ArtNetService()
    {
        NetworkMonitorService.Instance.InterfacesChanged += OnNetworkInterfacesChanged;
    }

    private void OnNetworkInterfacesChanged(object? sender, EventArgs e)
    {
        _ = ReevaluateInterfaceAsync();
    }

    public static ArtNetService Instance => LazyInstance.Value;

    /// <summary>
    /// Raised when something background-related failed, including exceptions thrown by threads
    /// the CalraNo.telrebex library owns itself.
    /// </summary>
    public event EventHandler<Exception>? BackgroundException;

    /// <summary>
    /// Raised on a background thread whenever a node or device was discovered, so consumers
    /// can re-read <see cref="GetPorts"/> and <see cref="GetDevices"/>.
    /// </summary>
    public event EventHandler? DiscoveryChanged;

    /// <summary>
    /// Raised whenever background interface re-evaluation actually stopped, started or rebound
    /// the runtime on its own (cable replugged, address change, interface disappeared).
    /// </summary>
    public event EventHandler? InterfaceStateChanged;

    /// <summary>
    /// The interface the runtime is bound to or will bind to on the next start.
    /// </summary>
    public NetworkInterface? SelectedInterface { get; private set; }

    /// <summary>
    /// Whether the app is running against generated demo data instead of a real Art-Net network
    /// (see <see cref="AppSettings.DemoModeEnabled"/>).
    /// </summary>
    public static bool IsDemoMode => SettingsService.Instance.Settings.DemoModeEnabled;

    public bool IsRunning => IsDemoMode || _runtime?.IsRunning == true;

    public static IReadOnlyList<NetworkInterface> GetAvailableInterfaces()
        => NetworkInterfaceManager.GetAvailableInterfaces();


    /// <summary>
    /// Whether the user already chose an interface explicitly; assigning none is a valid, stable
    /// choice that must not be overridden.
    /// </summary>
    public static bool HasInterfaceSelection => SettingsService.Instance.Settings.NetworkInterfaceSelectionMade;

    /// <summary>
    /// The interface an automatic start would choose right now: the configured interface
    /// if it is available, otherwise the only available interface if no selection was made,
    /// otherwise none.
    /// </summary>
    public static NetworkInterface? ResolveConfiguredInterface()
    {
        var available = GetAvailableInterfaces();
        if (available.Count == 0)
        {
            return null;
        }
        var settings = SettingsService.Instance.Settings;

        if (!settings.NetworkInterfaceSelectionMade)
        {
            // With no selection made, only a single unambiguous adapter is picked. With two or
            // more, nothing is chosen rather than guessing.
            return available.Count == 1 ? available[0] : null;
        }

        if (string.IsNullOrEmpty(settings.NetworkInterfaceName))
        {
            // "None" was selected explicitly
            return null;
        }

        // An exact name-and-address match is preferred. The name-only match lets the choice
        // survive a DHCP address change on the same adapter.
        var byNameAndAddress = available.FirstOrDefault(i => i.Name == settings.NetworkInterfaceName && i.IPAddress.ToString() == settings.NetworkInterfaceAddress);
        var byName = available.FirstOrDefault(i => i.Name == settings.NetworkInterfaceName);
        return byNameAndAddress ?? byName;
    }

    public async Task SelectInterfaceAsync(NetworkInterface networkInterface, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(networkInterface);

        var settings = SettingsService.Instance.Settings;

        settings.NetworkInterfaceName = networkInterface.Name;
        settings.NetworkInterfaceAddress = networkInterface.IPAddress.ToString();
        settings.NetworkInterfaceSelectionMade = true;
        SettingsService.Instance.Save();

        // IsRunning is read before SelectedInterface changes. Only a running runtime is rebound,
        // and a stopped one picks up the new interface on its next start.
        var wasRunning = IsRunning;
        SelectedInterface = networkInterface;

        if (wasRunning)
        {
            await StopAsync(cancellationToken).ConfigureAwait(false);
            await StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task ClearInterfaceAsync(CancellationToken cancellationToken = default)
    {
        var settings = SettingsService.Instance.Settings;
        settings.NetworkInterfaceName = null;
        settings.NetworkInterfaceAddress = null;
        // An explicit "none" is a decision, not a missing one: do not silently fall back to any
        // interface on the next start when more than one is connected.
        settings.NetworkInterfaceSelectionMade = true;
        SettingsService.Instance.Save();

        SelectedInterface = null;
        // Unlike ResetInterfaceAsync, this persists "none", so ReevaluateInterfaceAsync will not
        // start again on its own.
        await StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forgets the selected interface and stops the runtime. The selection then resolves again
    /// on the next start.
    /// </summary>
    public async Task ResetInterfaceAsync(CancellationToken cancellationToken = default)
    {
        SelectedInterface = null;
        await StopAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            return;
        }

        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // StartAsync is idempotent: a second call while a runtime exists neither rebinds nor
            // re-reads the settings. Callers that need new settings must stop first.
            if (_runtime is not null)
            {
                return;
            }

            var networkInterface = SelectedInterface ?? ResolveConfiguredInterface()
                ?? throw new InvalidOperationException("No network interface is available for Art-Net communication.");
            SelectedInterface = networkInterface;

            // Mobile platforms use slower tick intervals and discovery cadences.
            var mobile = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
            var runtime = new ArtNetRuntime(networkInterface, new ArtNetRuntimeOptions
            {
                TickInterval = TimeSpan.FromMilliseconds(mobile ? 250 : 50)
            });
            runtime.BackgroundException += OnRuntimeBackgroundException;
            runtime.DeviceDiscovered += OnDeviceDiscovered;
            runtime.NodeDiscovered += OnDiscoveryChanged<ArtNetNode>;
            runtime.DeviceDiscovered += OnDiscoveryChanged;
            // The generation is bumped before the runtime starts. DeviceDiscovered may fire as
            // soon as StartAsync runs, and its queries must capture the new generation.
            Interlocked.Increment(ref _detailGeneration);

            runtime.AddOperation(new ArtNetNodeDiscoveryOperation(TimeSpan.FromMilliseconds(mobile ? 3000 : 500)));
            runtime.AddOperation(new ArtNetDeviceDiscoveryOperation(TimeSpan.FromMilliseconds(mobile ? 4000 : 800)));

            var rdmOperation = new ArtNetRdmOperation(_controllerUid, TimeSpan.FromMilliseconds(mobile ? 2000 : 1500), 4)
            {
                RetryDelay = TimeSpan.FromMilliseconds(mobile ? 250 : 150),
                InterRequestDelay = TimeSpan.FromMilliseconds(mobile ? 40 : 20)
            };

            runtime.AddOperation(rdmOperation);

            var ftcUploadOperation = CreateFtcUploadOperation(SettingsService.Instance.Settings);
            runtime.AddOperation(ftcUploadOperation);

            var keepAliveOperation = new ArtNetDeviceKeepAliveOperation(
                rdmOperation,
                TimeSpan.FromMilliseconds(Math.Max(100, SettingsService.Instance.Settings.KeepAliveIntervalMs)),
                Math.Max(1, SettingsService.Instance.Settings.KeepAliveFailureThreshold))
            {
                IsPaused = !SettingsService.Instance.Settings.KeepAliveEnabled
            };
            runtime.AddOperation(keepAliveOperation);

            // The fields are assigned only after a successful start. If StartAsync throws, nothing
            // is published, and the next StartAsync tries again from scratch.
            await runtime.StartAsync(cancellationToken).ConfigureAwait(false);

            _runtime = runtime;
            _rdmOperation = rdmOperation;
            _ftcUploadOperation = ftcUploadOperation;
            _keepAliveOperation = keepAliveOperation;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var runtime = _runtime;
            if (runtime is null)
            {
                return;
            }

            // The fields are cleared before the runtime is disposed, so concurrent readers see
            // "not running" instead of a runtime being torn down.
            _runtime = null;
            _rdmOperation = null;
            _ftcUploadOperation = null;
            _keepAliveOperation = null;
            _deviceDetails.Clear();
            _detailQueries.Clear();
            _detailRetries.Clear();
            _personalityReads.Clear();
            // This invalidates every detail task that is still running. Their StoreDetails and
            // ScheduleDetailRetry calls become no-ops, so the caches just cleared stay empty.
            Interlocked.Increment(ref _detailGeneration);

            runtime.BackgroundException -= OnRuntimeBackgroundException;
            runtime.DeviceDiscovered -= OnDeviceDiscovered;
            runtime.NodeDiscovered -= OnDiscoveryChanged<ArtNetNode>;
            runtime.DeviceDiscovered -= OnDiscoveryChanged;

            await runtime.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Clears all cached discovery state and restarts the discovery if it was running.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var wasRunning = IsRunning;
        await StopAsync(cancellationToken).ConfigureAwait(false);
        if (wasRunning)
        {
            await StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Brings the runtime in line with reality: starts discovery once the configured interface
    /// becomes available, stops it once that interface is gone, and rebinds it if its address
    /// changed. Returns <see langword="true"/> if it actually did something.
    /// </summary>
    public async Task<bool> ReevaluateInterfaceAsync(CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            return false;
        }

        // The zero timeout makes the wait non-blocking. Bursts of interface-change events collapse
        // into one evaluation instead of queueing up stop/start cycles.
        if (!await _reevaluateLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            // Another re-evaluation decides already; this event is redundant.
            return false;
        }

        try
        {
            var resolved = ResolveConfiguredInterface();
            var bound = SelectedInterface;

            // Only the runtime's actual state counts here, not IsRunning, which is also true in
            // demo mode. Demo mode has already returned above.
            if (_runtime?.IsRunning != true)
            {
                // Stopped, for example because no adapter was connected at app start. Only
                // start once the configured interface is back: never "helpfully" grab another.
                if (resolved is null || !HasInterfaceSelection)
                {
                    return false;
                }

                SelectedInterface = resolved;
                PersistInterfaceAddress(resolved);
                LogService.Instance.Info("ArtNetService", $"Interface '{resolved.Name}' ({resolved.IPAddress}) became available, starting discovery.");
                await StartAsync(cancellationToken).ConfigureAwait(false);
                RaiseInterfaceStateChanged();
                return true;
            }

            // With no explicit selection, a second adapter makes the resolution ambiguous; keep
            // the interface the runtime is already bound to while it is still available.
            if (resolved is null && !HasInterfaceSelection && bound is not null)
            {
                var available = GetAvailableInterfaces();
                resolved = available.FirstOrDefault(i => i.Name == bound.Name && i.IPAddress.Equals(bound.IPAddress))
                    ?? available.FirstOrDefault(i => i.Name == bound.Name);
            }

            if (resolved is null)
            {
                LogService.Instance.Info("ArtNetService", $"Interface '{bound?.Name}' disappeared, stopping discovery.");
                SelectedInterface = null;
                await StopAsync(cancellationToken).ConfigureAwait(false);
                RaiseInterfaceStateChanged();
                return true;
            }

            // Name and address must both match to count as unchanged. Any difference, including a
            // match reached only through the name fallback, causes a rebind.
            if (bound is not null && resolved.IPAddress.Equals(bound.IPAddress) && resolved.Name == bound.Name)
            {
                return false;
            }

            LogService.Instance.Info("ArtNetService", $"Interface '{resolved.Name}' changed its address to {resolved.IPAddress}, rebinding.");
            // Stop comes before SelectedInterface is changed, because StartAsync binds to
            // SelectedInterface and returns early while a runtime still exists.
            await StopAsync(cancellationToken).ConfigureAwait(false);
            SelectedInterface = resolved;
            PersistInterfaceAddress(resolved);
            await StartAsync(cancellationToken).ConfigureAwait(false);
            RaiseInterfaceStateChanged();
            return true;
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("ArtNetService", "Re-evaluating the network interface failed.", ex);
            return false;
        }
        finally
        {
            _reevaluateLock.Release();
        }
    }

    /// <summary>
    /// Remembers the effective interface in the settings.
    /// </summary>
    private static void PersistInterfaceAddress(NetworkInterface networkInterface)
    {
        var settings = SettingsService.Instance.Settings;
        var address = networkInterface.IPAddress.ToString();
        if (settings.NetworkInterfaceName == networkInterface.Name && settings.NetworkInterfaceAddress == address)
        {
            return;
        }

        settings.NetworkInterfaceName = networkInterface.Name;
        settings.NetworkInterfaceAddress = address;
        SettingsService.Instance.Save();
    }

    private void RaiseInterfaceStateChanged()
    {
        try
        {
            InterfaceStateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("ArtNetService", "Interface state change handler failed.", ex);
        }
    }

    public IReadOnlyList<ArtNetPortSnapshot> GetPorts()
    {
        if (IsDemoMode)
        {
            return DemoModeService.Instance.GetPorts();
        }

        var runtime = _runtime;
        if (runtime is null)
        {
            return Array.Empty<ArtNetPortSnapshot>();
        }

        var snapshots = new Dictionary<string, ArtNetPortSnapshot>(StringComparer.Ordinal);
        var portNumbersByNode = new Dictionary<string, int>(StringComparer.Ordinal);

        // Nodes are sorted by address string and bind index before ports are numbered. This keeps
        // the numbers stable between calls, and the last bind index wins the dedupe below.
        foreach (var node in runtime.Nodes.OrderBy(n => n.NodeIP.ToString(), StringComparer.Ordinal).ThenBy(n => n.BindIndex))
        {
            var nodeName = ResolveNodeName(node);
            var nodeAddress = node.NodeIP.ToString();

            foreach (var port in node.OutputPorts)
            {
                // Port numbers are counted per node address across all its bind entries. An
                // address with two bind entries of four ports each numbers them 1 to 8.
                portNumbersByNode.TryGetValue(nodeAddress, out var number);
                portNumbersByNode[nodeAddress] = ++number;

                var snapshot = new ArtNetPortSnapshot(
                    node.NodeIP,
                    port.Address.Combined,
                    nodeName,
                    number,
                    node.ShortName?.Trim() ?? string.Empty,
                    node.LongName?.Trim() ?? string.Empty,
                    node.BindIP,
                    node.BindIndex,
                    node.Port,
                    node.FirmwareVersion,
                    node.OemCode,
                    node.ManufacturerCode,
                    node.PortCount,
                    port.Address.Net,
                    port.Address.SubNet,
                    port.Address.Universe,
                    FormatMacAddress(node.MacAddress),
                    node.LastSeen);

                // A node may be reachable over several bind interfaces; deduplicate by the
                // unique port key, keeping the most recently seen representation.
                snapshots[snapshot.Key] = snapshot;
            }
        }

        return snapshots.Values
            .OrderBy(port => port.NodeName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(port => port.PortNumber)
            .ToList();
    }

    /// <summary>
    /// Makes one port's devices show up as discovered again: drops the devices cached for that
    /// port and has its universe's table of devices flushed and requested again.
    /// </summary>
    public async Task RefreshPortAsync(ArtNetPortSnapshot port, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(port);

        if (IsDemoMode)
        {
            // Demo devices never disappear; nothing to refresh.
            return;
        }

        var runtime = _runtime;
        if (runtime is null || !runtime.IsRunning)
        {
            return;
        }

        // Port.Universe packs the 15-bit Art-Net port address: the high byte goes out as Net and
        // the low byte as the sub-net/universe byte. For example, 0x0123 gives Net 1 and SubUni
        // 0x23.
        var net = (byte)(port.Universe >> 8);
        var subUni = (byte)(port.Universe & 0xFF);

        // Drop our own view of the devices on that port, including their cached details - a
        // re-announcement may correspond to new firmware or a new personality.
        var removed = runtime.RemoveDevices(device => device.NodeIP.Equals(port.NodeIP) && device.PortAddress.Combined == port.Universe);
        foreach (var device in removed)
        {
            InvalidateDeviceDetails(device.Uid);
        }

        LogService.Instance.Info("ArtNetService", $"Refreshing port '{port.DisplayName}', {removed.Count} device(s) dropped.");

        // Address the node directly while the runtime is pinned to an interface; otherwise use
        // the runtime's broadcast address.
        IPAddress target = runtime.IsInterfacePinned ? port.NodeIP : runtime.BroadcastAddress;
        try
        {
            // The flush (Command 1) must go out before the request (Command 0). In the reverse
            // order the node would answer with its old table and then drop it, so the port would
            // stay empty until the next discovery pass.
            await runtime.EnqueueSendAsync(target, new ArtTodControlPacket
            {
                Net = net,
                Command = 1,
                Address = subUni
            }, cancellationToken).ConfigureAwait(false);

            // The pause lets the node finish flushing before it is asked for its table again; a
            // request sent too soon may get the stale table back.
            await Task.Delay(PortRefreshFlushDelay, cancellationToken).ConfigureAwait(false);

            await runtime.EnqueueSendAsync(target, new ArtTodRequestPacket
            {
                Net = net,
                Command = 0,
                AddCount = 1,
                Addresses = new[] { subUni }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("ArtNetService", $"Refreshing port '{port.DisplayName}' failed.", ex);
        }
    }

    public IReadOnlyList<ArtNetDeviceSnapshot> GetDevices()
    {
        if (IsDemoMode)
        {
            return DemoModeService.Instance.GetDevices();
        }

        var runtime = _runtime;
        if (runtime is null)
        {
            return Array.Empty<ArtNetDeviceSnapshot>();
        }

        // Map the discovered node addresses to readable names (ArtPollReply names).
        var nodeNamesByAddress = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in runtime.Nodes)
        {
            nodeNamesByAddress[node.NodeIP.ToString()] = ResolveNodeName(node);
        }

        RequeryMissingDetails(runtime);

        return runtime.Devices
            .Select(device => new ArtNetDeviceSnapshot(
                device.Uid,
                nodeNamesByAddress.TryGetValue(device.NodeIP.ToString(), out var nodeName) ? nodeName : device.NodeIP.ToString(),
                device.NodeIP,
                device.PortAddress.Combined,
                _deviceDetails.TryGetValue(device.Uid, out var details) ? details : null,
                _keepAliveOperation?.IsOnline(device.Uid) ?? true))
            .OrderBy(device => device.NodeName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(device => device.Uid.ManufacturerId)
            .ThenBy(device => device.Uid.DeviceId)
            .ToList();
    }

    /// <summary>
    /// Applies the current settings to the keep-alive checks of a running discovery.
    /// </summary>
    public void ApplyKeepAliveSettings()
    {
        var keepAliveOperation = _keepAliveOperation;
        if (keepAliveOperation is null)
        {
            return;
        }

        var settings = SettingsService.Instance.Settings;
        keepAliveOperation.Interval = TimeSpan.FromMilliseconds(Math.Max(100, settings.KeepAliveIntervalMs));
        keepAliveOperation.FailureThreshold = Math.Max(1, settings.KeepAliveFailureThreshold);
        keepAliveOperation.IsPaused = !settings.KeepAliveEnabled;

        // When the keep-alive is disabled, the failure state is reset as well, so previously
        // offline devices do not stay marked offline while nothing checks them.
        if (!settings.KeepAliveEnabled)
        {
            keepAliveOperation.Reset();
        }
    }

    /// <summary>
    /// Pauses or resumes the keep-alive checks; they stay paused while disabled in the settings.
    /// </summary>
    public void SetKeepAlivePaused(bool paused)
    {
        var keepAliveOperation = _keepAliveOperation;
        if (keepAliveOperation is null)
        {
            return;
        }

        // The settings switch overrides a resume request: a call with false still leaves the
        // checks paused when keep-alive is disabled.
        keepAliveOperation.IsPaused = paused || !SettingsService.Instance.Settings.KeepAliveEnabled;
    }

    public async Task<bool> SetIdentifyAsync(RdmUid uid, bool identify, CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            return DemoModeService.Instance.SetIdentify(uid, identify);
        }

        var runtime = _runtime;
        var rdm = _rdmOperation;
        if (runtime is null || rdm is null)
        {
            return false;
        }

        var device = runtime.Devices.FirstOrDefault(d => d.Uid.Equals(uid));
        if (device is null)
        {
            return false;
        }

        return (await rdm.SetIdentifyAsync(device, identify, cancellationToken).ConfigureAwait(false)).IsAck;
    }

    public Task<bool> SetDmxStartAddressAsync(RdmUid uid, ushort startAddress, CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            return Task.FromResult(DemoModeService.Instance.SetDmxStartAddress(uid, startAddress));
        }

        return SetParameterAsync(uid, (rdm, device) => rdm.SetDmxStartAddressAsync(device, startAddress, cancellationToken));
    }

    public Task<bool> SetPersonalityAsync(RdmUid uid, byte personality, CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            return Task.FromResult(DemoModeService.Instance.SetPersonality(uid, personality));
        }

        return SetParameterAsync(uid, (rdm, device) => rdm.SetPersonalityAsync(device, personality, cancellationToken));
    }

    /// <summary>
    /// Writes the DEVICE_LABEL of a device (SET command), returning true if it applied it.
    /// </summary>
    public Task<bool> SetDeviceLabelAsync(RdmUid uid, string label, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(label);

        if (IsDemoMode)
        {
            return Task.FromResult(DemoModeService.Instance.SetDeviceLabel(uid, label));
        }

        return SetParameterAsync(uid, (rdm, device) => rdm.SetDeviceLabelAsync(device, label, cancellationToken));
    }

    /// <summary>
    /// Resets a device to its manufacturer's factory defaults (FACTORY_DEFAULTS SET).
    /// Its details are invalidated afterwards so the values read again reflect the new defaults.
    /// </summary>
    public Task<bool> ResetToFactoryDefaultsAsync(RdmUid uid, CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            return Task.FromResult(DemoModeService.Instance.ResetToFactoryDefaults(uid));
        }

        return SetParameterAsync(uid, (rdm, device) => rdm.SetFactoryDefaultsAsync(device, cancellationToken));
    }

    private async Task<bool> SetParameterAsync(RdmUid uid, Func<ArtNetRdmOperation, ArtNetRdmDevice, ValueTask<RdmResponse>> setRequest, bool invalidateDetails = true)
    {
        var runtime = _runtime;
        var rdm = _rdmOperation;
        if (runtime is null || rdm is null)
        {
            return false;
        }

        var device = runtime.Devices.FirstOrDefault(d => d.Uid.Equals(uid));
        if (device is null)
        {
            return false;
        }

        var response = await setRequest(rdm, device).ConfigureAwait(false);
        if (!response.IsAck)
        {
            return false;
        }

        if (invalidateDetails)
        {
            InvalidateDeviceDetails(uid);
        }

        return true;
    }

    /// <summary>
    /// Reads a single-slot parameter of any parameter id as an unsigned value (1 or 2 bytes,
    /// big-endian).
    /// </summary>
    public async Task<int?> GetParameterValueAsync(RdmUid uid, ushort pid, int valueSize, CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            await Task.Delay(DemoModeService.ResponseDelay, cancellationToken).ConfigureAwait(false);
            return DemoModeService.Instance.GetParameterValue(uid, pid);
        }

        var runtime = _runtime;
        var rdm = _rdmOperation;
        if (runtime is null || rdm is null)
        {
            return null;
        }

        var device = runtime.Devices.FirstOrDefault(d => d.Uid.Equals(uid));
        if (device is null)
        {
            return null;
        }

        var response = await rdm.GetAsync(device, (RdmParameterId)pid, null, 0, cancellationToken).ConfigureAwait(false);
        var data = response.ParameterData;
        if (!response.IsAck || data.Length < valueSize)
        {
            return null;
        }

        // The value is read big-endian from the first one or two bytes, and any extra bytes are
        // ignored. For example, 0x01 0x2C gives 300.
        return valueSize >= 2 ? (data[0] << 8) | data[1] : data[0];
    }

    /// <summary>
    /// Reads the device's serial number via the manufacturer-specific DEVICE_SERIAL_NUMBER
    /// PID (0x846D), which carries the whole serial in one 4-byte value.
    /// </summary>
    public async Task<uint?> GetSerialNumberAsync(RdmUid uid, CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            await Task.Delay(DemoModeService.ResponseDelay, cancellationToken).ConfigureAwait(false);
            return uid.DeviceId;
        }

        var runtime = _runtime;
        var rdm = _rdmOperation;
        if (runtime is null || rdm is null)
        {
            return null;
        }

        var device = runtime.Devices.FirstOrDefault(d => d.Uid.Equals(uid));
        if (device is null)
        {
            return null;
        }

        var response = await rdm.GetAsync(device, (RdmParameterId)SerialNumberPid, null, 0, cancellationToken).ConfigureAwait(false);
        var data = response.ParameterData;
        if (!response.IsAck || data.Length < 4)
        {
            return null;
        }

        // The serial is four big-endian bytes. For example, 00 01 E2 40 gives 123456.
        return ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];
    }

    /// <summary>
    /// Writes any single-slot parameter of any parameter id from a 1- or 2-byte value.
    /// Returns true if the device acknowledged the write.
    /// </summary>
    public async Task<bool> SetParameterValueAsync(RdmUid uid, ushort pid, int valueSize, int value, CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            await Task.Delay(DemoModeService.ResponseDelay, cancellationToken).ConfigureAwait(false);
            return DemoModeService.Instance.SetParameterValue(uid, pid, value);
        }

        // A value wider than the slot is truncated to its low bytes. For example, 300 with
        // valueSize 1 is sent as 0x2C.
        var payload = valueSize >= 2
            ? new[] { (byte)(value >> 8), (byte)(value & 0xFF) }
            : new[] { (byte)value };

        // The details cache is kept because a generic PID write may not touch any value shown in
        // the details.
        return await SetParameterAsync(uid, (rdm, device) => rdm.SetAsync(device, (RdmParameterId)pid, payload, 0, cancellationToken), invalidateDetails: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Probes whether a device is still responding with a live query.
    /// </summary>
    public async Task<bool> PingDeviceAsync(RdmUid uid, CancellationToken cancellationToken = default)
    {
        if (IsDemoMode)
        {
            return DemoModeService.Instance.IsDeviceOnline(uid);
        }

        var runtime = _runtime;
        var rdm = _rdmOperation;
        if (runtime is null || rdm is null)
        {
            return false;
        }

        var device = runtime.Devices.FirstOrDefault(d => d.Uid.Equals(uid));
        if (device is null)
        {
            return false;
        }

        try
        {
            // A single, short-timeout RDM GET acts as the liveness probe; any answer proves
            // the device is alive.
            var address = await rdm.GetDmxStartAddressAsync(device, 1, TimeSpan.FromMilliseconds(800), cancellationToken).ConfigureAwait(false);
            // A null address means no usable answer, which counts as offline. A NACK reply still
            // counts as no answer here.
            return address is not null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so a cancelled probe is not mistaken for an offline
            // device.
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Forgets what was known about a device so its details are read again on the next query.
    /// </summary>
    public void InvalidateDeviceDetails(RdmUid uid)
    {
        if (IsDemoMode)
        {
            DemoModeService.Instance.InvalidateDeviceDetails(uid);
            return;
        }

        _deviceDetails.TryRemove(uid, out _);
        _detailQueries.TryRemove(uid, out _);
        _detailRetries.TryRemove(uid, out _);
    }

    /// <summary>
    /// Re-reads the details of a known device. Returns whether the device answered.
    /// </summary>
    public async Task<bool> RefreshDeviceDetailsAsync(RdmUid uid)
    {
        if (IsDemoMode)
        {
            DemoModeService.Instance.RefreshDeviceDetails(uid);
            return true;
        }

        var runtime = _runtime;
        if (runtime is null)
        {
            return false;
        }

        var device = runtime.Devices.FirstOrDefault(d => d.Uid.Equals(uid));
        if (device is null)
        {
            return false;
        }

        try
        {
            if (await QueryDeviceDetailsAsync(device).ConfigureAwait(false) is { } details)
            {
                _deviceDetails[uid] = details;
                // The in-flight marker is set so that RequeryMissingDetails does not start another
                // query for details that are already complete.
                _detailQueries.TryAdd(uid, 0);
                _detailRetries.TryRemove(uid, out _);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Returns the software version label read from the device, or <see langword="null"/> if
    /// its details are not known yet.
    /// </summary>
    public string? GetSoftwareVersionLabel(RdmUid uid)
    {
        if (IsDemoMode)
        {
            return DemoModeService.Instance.GetSoftwareVersionLabel(uid);
        }

        return _deviceDetails.TryGetValue(uid, out var details) ? details.SoftwareVersionLabel : null;
    }

    /// <summary>
    /// Uploads a firmware file to the selected devices over RDM file transfer.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The discovery is not running or none of the selected devices is known.
    /// </exception>
    /// <param name="deviceCancellation">
    /// Optional provider of one more cancellation token per device, combined with
    /// <paramref name="cancellationToken"/>: cancelling it aborts the upload of that device only
    /// while the others keep running.
    /// </param>
    public async Task<IReadOnlyList<FtcUploadResult>> UploadFirmwareAsync(
        IReadOnlyList<RdmUid> uids,
        byte[] fileData,
        IProgress<FtcUploadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        Func<RdmUid, CancellationToken>? deviceCancellation = null,
        uint installedVersionId = 0)
    {
        ArgumentNullException.ThrowIfNull(uids);
        ArgumentNullException.ThrowIfNull(fileData);

        if (IsDemoMode)
        {
            return await DemoModeService.Instance.UploadFirmwareAsync(uids, fileData, progress, cancellationToken, deviceCancellation, installedVersionId).ConfigureAwait(false);
        }

        var runtime = _runtime;
        var uploadOperation = _ftcUploadOperation;
        if (runtime is null || uploadOperation is null)
        {
            throw new InvalidOperationException("Art-Net discovery is not running.");
        }

        var devices = uids
            .Select(uid => runtime.Devices.FirstOrDefault(d => d.Uid.Equals(uid)))
            .OfType<ArtNetRdmDevice>()
            .ToList();
        if (devices.Count == 0)
        {
            throw new InvalidOperationException("None of the selected devices is currently known.");
        }

        var settings = SettingsService.Instance.Settings;
        // The settings may have changed since the start. The operation is swapped before uploading
        // so the new total limit applies.
        uploadOperation = EnsureUploadOperationLimits(runtime, uploadOperation, settings);

        var options = new FtcUploadOptions
        {
            UseMaxInterPacketDelay = devices.Count > 1,
            OverwriteInterPacketDelay = settings.OverwriteInterPacketDelayTime ? Math.Max(0, settings.InterPacketDelayTimeMs) : -1
        };

        if (deviceCancellation is not null)
        {
            return await UploadPerDeviceAsync(uploadOperation, devices, fileData, options, progress, cancellationToken, deviceCancellation).ConfigureAwait(false);
        }

        return await uploadOperation.UploadToManyAsync(devices, fileData, options, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts one upload per device, each with its own linked cancellation token, and waits
    /// for all of them.
    /// </summary>
    private static async Task<IReadOnlyList<FtcUploadResult>> UploadPerDeviceAsync(
        ArtNetFtcUploadOperation uploadOperation,
        IReadOnlyList<ArtNetRdmDevice> devices,
        byte[] fileData,
        FtcUploadOptions options,
        IProgress<FtcUploadProgress>? progress,
        CancellationToken cancellationToken,
        Func<RdmUid, CancellationToken> deviceCancellation)
    {
        var linked = new List<CancellationTokenSource>(devices.Count);
        try
        {
            var tasks = new List<Task<FtcUploadResult>>(devices.Count);
            foreach (var device in devices)
            {
                var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deviceCancellation(device.Uid));
                linked.Add(source);
                tasks.Add(uploadOperation.UploadAsync(device, fileData, options, progress, source.Token));
            }

            // WhenAll yields results in device order. If any upload throws rather than returning a
            // failed result, the whole call throws.
            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        finally
        {
            foreach (var source in linked)
            {
                // The linked sources are disposed only after every upload has finished, because
                // disposing earlier would detach the cancellation that per-device tokens rely on.
                source.Dispose();
            }
        }
    }

    /// <summary>
    /// Recreates the FTC upload operation when the firmware upload limits changed in the
    /// settings since the runtime was started.
    /// </summary>
    private ArtNetFtcUploadOperation EnsureUploadOperationLimits(ArtNetRuntime runtime, ArtNetFtcUploadOperation uploadOperation, AppSettings settings)
    {
        var totalLimit = Math.Max(1, settings.MaxFirmwareUploadsTotal);
        if (uploadOperation.MaxUpdatesPerPort == MaxFirmwareUploadsPerPort && uploadOperation.MaxUpdatesTotal == totalLimit)
        {
            return uploadOperation;
        }

        var loggingOperation = CreateFtcUploadOperation(settings);
        // The old operation is removed before the new one is added, so the runtime never holds two
        // upload operations with different limits.
        runtime.RemoveOperation(uploadOperation);
        runtime.AddOperation(loggingOperation);
        _ftcUploadOperation = loggingOperation;
        return loggingOperation;
    }

    private ArtNetFtcUploadOperation CreateFtcUploadOperation(AppSettings settings) => new(
        _controllerUid,
        null,
        3,
        MaxFirmwareUploadsPerPort,
        Math.Max(1, settings.MaxFirmwareUploadsTotal));

    private void OnRuntimeBackgroundException(object? sender, Exception exception)
    {
        LogService.Instance.Error("ArtNetService", "Background error in Art-Net runtime.", exception);
        BackgroundException?.Invoke(this, exception);
    }

    // Discovery events fire on the runtime's internal threads.
    private void OnDiscoveryChanged<T>(object? sender, T discovered) => DiscoveryChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Starts reading the details of a newly discovered device on a background task.
    /// </summary>
    private void OnDeviceDiscovered(object? sender, ArtNetRdmDevice device) => BeginDetailQuery(device);

    private void BeginDetailQuery(ArtNetRdmDevice device)
    {
        // TryAdd is the gate that allows only one detail query per UID at a time. A duplicate
        // announcement or a list refresh during a running query returns here without doing
        // anything.
        if (!_detailQueries.TryAdd(device.Uid, 0))
        {
            return;
        }

        _detailRetries.TryRemove(device.Uid, out _);
        // The generation is captured before the task starts. StopAsync and StartAsync both bump
        // it, so results from a query that began under an earlier runtime are recognised and
        // discarded instead of repopulating the caches.
        var generation = Volatile.Read(ref _detailGeneration);
        _ = Task.Run(async () =>
        {
            try
            {
                // A device may not answer DEVICE_INFO right after its announcement; retry a
                // few times with a growing delay.
                for (var attempt = 1; attempt <= DetailQueryAttempts; attempt++)
                {
                    // The callback stores partial details under the same generation check, so the
                    // UI can show the address and personality while the labels are still being
                    // read.
                    var details = await QueryDeviceDetailsAsync(device, preliminary => StoreDetails(device.Uid, preliminary, generation)).ConfigureAwait(false);
                    if (details is not null)
                    {
                        StoreDetails(device.Uid, details, generation);
                        return;
                    }

                    // Stop retrying once the runtime is gone or was restarted; a new runtime
                    // starts its own queries, and retries here would only race it.
                    if (_runtime is null || generation != Volatile.Read(ref _detailGeneration))
                    {
                        return;
                    }

                    LogService.Instance.Debug("ArtNetService", $"Device {device.Uid} did not answer DEVICE_INFO on attempt {attempt} of {DetailQueryAttempts}.");
                    if (attempt < DetailQueryAttempts)
                    {
                        // The delay grows linearly with the attempt number. With three attempts,
                        // the waits are 1x and then 2x DetailQueryRetryDelay, and no wait follows
                        // the last attempt.
                        await Task.Delay(DetailQueryRetryDelay * attempt).ConfigureAwait(false);
                    }
                }

                // This is checked again after the loop because a restart may have happened during
                // the last query. A stale task must not write a retry time into the new runtime's
                // tables.
                if (generation != Volatile.Read(ref _detailGeneration))
                {
                    return;
                }

                LogService.Instance.Warning("ArtNetService", $"Device {device.Uid} did not answer the detail query after {DetailQueryAttempts} attempts, retrying in {DetailQueryRequeryDelay.TotalSeconds:F0} s.");
                // This releases the in-flight marker and sets a retry time. Nothing requeues the
                // device on its own: it is only queried again when RequeryMissingDetails or a new
                // announcement runs after that time.
                ScheduleDetailRetry(device.Uid);
            }
            catch (Exception ex)
            {
                if (generation == Volatile.Read(ref _detailGeneration))
                {
                    ScheduleDetailRetry(device.Uid);
                }

                BackgroundException?.Invoke(this, ex);
            }
        });
    }

    /// <summary>
    /// Stores details only while the generation they were queried under is still current, so
    /// nothing queried before a <see cref="StopAsync"/> repopulates the caches afterwards.
    /// </summary>
    private void StoreDetails(RdmUid uid, ArtNetDeviceDetails details, int generation)
    {
        if (generation != Volatile.Read(ref _detailGeneration))
        {
            return;
        }

        _deviceDetails[uid] = details;
    }

    /// <summary>
    /// Lets a later pass (a follow-up announcement, the device list refresh) queue the device
    /// again once the retry delay has passed.
    /// </summary>
    private void ScheduleDetailRetry(RdmUid uid)
    {
        // The retry time is written before the in-flight marker is removed. A concurrent
        // RequeryMissingDetails therefore never sees the device as both not running and not
        // waiting, and cannot start a second query immediately.
        _detailRetries[uid] = DateTimeOffset.UtcNow + DetailQueryRequeryDelay;
        _detailQueries.TryRemove(uid, out _);
    }

    /// <summary>
    /// Queues a detail query for every device whose details are still missing and that is
    /// neither being queried nor waiting for its retry delay.
    /// </summary>
    private void RequeryMissingDetails(ArtNetRuntime runtime)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var device in runtime.Devices)
        {
            // Never re-query while one is still running.
            if (_detailQueries.ContainsKey(device.Uid))
            {
                continue;
            }

            // Details with SoftwareVersionId 0 count as missing. This also covers the preliminary
            // record stored while a query is pending, or one whose query failed after DEVICE_INFO.
            if (_deviceDetails.TryGetValue(device.Uid, out var details) && details.SoftwareVersionId != 0)
            {
                continue;
            }

            if (_detailRetries.TryGetValue(device.Uid, out var retryAfter) && now < retryAfter)
            {
                continue;
            }

            BeginDetailQuery(device);
        }
    }

    private async Task<ArtNetDeviceDetails?> QueryDeviceDetailsAsync(ArtNetRdmDevice device, Action<ArtNetDeviceDetails>? onProgress = null)
    {
        var rdmOperation = _rdmOperation;
        if (rdmOperation is null)
        {
            return null;
        }

        var deviceInfo = await rdmOperation.GetDeviceInfoAsync(device, DeviceInfoRequestAttempts, DeviceInfoRequestTimeout).ConfigureAwait(false);
        if (deviceInfo is null)
        {
            return null;
        }

        // Known products get no capability queries: neither SUPPORTED_PARAMETERS nor
        // DMX_PERSONALITY_DESCRIPTION are read for them.
        var isKnownProduct = IsKnownProduct(device.Uid);

        // Personality lists are identical for all devices sharing a manufacturer, model and
        // software version, so once one device's list was read all others reuse it.
        var personalityKey = new PersonalityCacheKey(device.Uid.ManufacturerId, deviceInfo.DeviceModelId, deviceInfo.SoftwareVersionId);
        // A cached list is used only if it matches PersonalityCount, as passed to Find, so a
        // device reporting a different count causes a fresh read.
        var personalities = isKnownProduct ? null : PersonalityCacheService.Instance.Find(personalityKey, deviceInfo.PersonalityCount);

        // Hand out what is already known right away: the addressing and the personality data
        // show up while the remaining queries are still pending.
        var preliminary = new ArtNetDeviceDetails(
            string.Empty,
            deviceInfo.Dmx512StartAddress,
            deviceInfo.Dmx512Footprint,
            deviceInfo.CurrentPersonality,
            deviceInfo.PersonalityCount,
            $"{deviceInfo.CurrentPersonality}/{deviceInfo.PersonalityCount}",
            string.Empty,
            deviceInfo.DeviceModelId,
            deviceInfo.SoftwareVersionId,
            SupportsFtc: false,
            Personalities: personalities);
        onProgress?.Invoke(preliminary);

        var label = await rdmOperation.GetDeviceLabelAsync(device).ConfigureAwait(false);
        var softwareVersionLabel = await rdmOperation.GetSoftwareVersionLabelAsync(device).ConfigureAwait(false);
        var supportedParameters = isKnownProduct
            ? null
            : await QuerySupportedParametersAsync(rdmOperation, device).ConfigureAwait(false);

        // The preliminary record carries the empty labels and SupportsFtc false. The "with" copy
        // fills them in while keeping addressing, model and personalities.
        var details = preliminary with
        {
            DeviceLabel = string.IsNullOrWhiteSpace(label) ? string.Empty : label.Trim(),
            SoftwareVersionLabel = string.IsNullOrWhiteSpace(softwareVersionLabel) ? string.Empty : softwareVersionLabel.Trim(),
            SupportsFtc = SupportsFtc(supportedParameters)
        };

        // The walk is skipped when the list came from the cache, when there are no personalities,
        // or when the device did not list DMX_PERSONALITY_DESCRIPTION. Known products always
        // return here because their supportedParameters is null.
        if (personalities is not null || deviceInfo.PersonalityCount == 0 || !SupportsPersonalityDescription(supportedParameters))
        {
            return details;
        }

        // The capability flags are in: present them before walking the descriptions, which may
        // take a while on devices with many personalities.
        onProgress?.Invoke(details);

        personalities = await GetPersonalitiesAsync(rdmOperation, device, personalityKey, deviceInfo.PersonalityCount).ConfigureAwait(false);
        return details with
        {
            Personalities = personalities
        };
    }

    /// <summary>
    /// FTC is only available when the device's SUPPORTED_PARAMETERS answer lists all required
    /// FTC parameters.
    /// </summary>
    private static bool SupportsFtc(RdmSupportedParameters? supported)
    {
        return supported is not null && RequiredFtcParameters.All(supported.Supports);
    }

    /// <summary>
    /// Whether the device's SUPPORTED_PARAMETERS answer lists DMX_PERSONALITY_DESCRIPTION.
    /// </summary>
    private static bool SupportsPersonalityDescription(RdmSupportedParameters? supported)
    {
        return supported?.Supports(RdmParameterId.DmxPersonalityDescription) == true;
    }

    /// <summary>
    /// Whether the UID belongs to a product from the product cache - such devices get
    /// no capability queries at all.
    /// </summary>
    private static bool IsKnownProduct(RdmUid uid)
    {
        var buffer = new byte[6];
        // The UID is written as its six wire bytes, the form the product lookup is keyed on.
        uid.WriteTo(buffer);
        return ProductInfoService.Instance.FindByRdmUid(buffer) is not null;
    }

    /// <summary>
    /// Reads the parameters the device implements, used to decide on FTC and personality
    /// descriptions. A failure is treated as no answer.
    /// </summary>
    private static async Task<RdmSupportedParameters?> QuerySupportedParametersAsync(ArtNetRdmOperation rdmOperation, ArtNetRdmDevice device)
    {
        try
        {
            var supported = await rdmOperation.GetSupportedParametersAsync(device).ConfigureAwait(false);
            LogService.Instance.Info("ArtNetService", $"Unknown device {device.Uid}: SUPPORTED_PARAMETERS " +
                (supported is null ? "not answered." : $"answered, FTC {(SupportsFtc(supported) ? "supported" : "not supported")}, " +
                    $"personality descriptions {(SupportsPersonalityDescription(supported) ? "supported" : "not supported")}."));
            return supported;
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning("ArtNetService", $"Reading SUPPORTED_PARAMETERS of {device.Uid} failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the personality list for a device, reading it from the device or - once any
    /// device of the same type and software version finished a walk - from the cache. At most
    /// one read per key runs at a time.
    /// </summary>
    private async Task<IReadOnlyList<DmxPersonality>?> GetPersonalitiesAsync(ArtNetRdmOperation rdmOperation, ArtNetRdmDevice device, PersonalityCacheKey key, byte personalityCount)
    {
        // One full retry in case the device was mid-switch during the walk.
        for (var round = 0; round < 2; round++)
        {
            // The Lazy makes GetOrAdd produce a single running read per key, even if two threads
            // race. Without it, both factories could start a full walk.
            var read = _personalityReads.GetOrAdd(key, _ => new Lazy<Task<IReadOnlyList<DmxPersonality>?>>(() => ReadAndCachePersonalitiesAsync(rdmOperation, device, key, personalityCount)));
            IReadOnlyList<DmxPersonality>? personalities = null;
            try
            {
                // A concurrent caller may get a list walked on a different device with the same
                // key. This is acceptable because the key assumes identical lists for the same
                // manufacturer, model and software version.
                personalities = await read.Value.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning("ArtNetService", $"Reading the personalities of {device.Uid} failed: {ex.Message}");
            }
            finally
            {
                // Only the exact entry this call awaited is removed, by key and value, so a newer
                // read started by another caller under the same key is not dropped. Removing it
                // after every call means a failed read is not cached, and the next round starts a
                // fresh walk.
                _personalityReads.TryRemove(new KeyValuePair<PersonalityCacheKey, Lazy<Task<IReadOnlyList<DmxPersonality>?>>>(key, read));
            }

            if (personalities is not null)
            {
                return personalities;
            }
        }

        return null;
    }

    private static async Task<IReadOnlyList<DmxPersonality>?> ReadAndCachePersonalitiesAsync(ArtNetRdmOperation rdmOperation, ArtNetRdmDevice device, PersonalityCacheKey key, byte personalityCount)
    {
        // The cache is checked again inside the single-flight read, because another device may
        // have stored the list between this device's first Find and now.
        var cached = PersonalityCacheService.Instance.Find(key, personalityCount);
        if (cached is not null)
        {
            return cached;
        }

        var personalities = await ReadPersonalitiesAsync(rdmOperation, device, personalityCount).ConfigureAwait(false);
        if (personalities is not null)
        {
            PersonalityCacheService.Instance.Store(key, personalities);
        }

        return personalities;
    }

    /// <summary>
    /// Walks the personality list once. Returns <see langword="null"/> if any description query
    /// failed, so an inconsistent list is never shared.
    /// </summary>
    private static async Task<IReadOnlyList<DmxPersonality>?> ReadPersonalitiesAsync(ArtNetRdmOperation rdmOperation, ArtNetRdmDevice device, byte personalityCount)
    {
        var stopwatch = Stopwatch.StartNew();
        var personalities = new List<DmxPersonality>(personalityCount);
        // Personality ids are 1-based and run up to PersonalityCount inclusive. A count of 0
        // yields an empty list, but the caller never reaches this walk with 0.
        for (var id = 1; id <= personalityCount; id++)
        {
            var personality = await rdmOperation.GetPersonalityDescriptionAsync(device, (byte)id).ConfigureAwait(false);
            if (personality is null)
            {
                LogService.Instance.Warning("ArtNetService", $"Unknown device {device.Uid}: DMX_PERSONALITY_DESCRIPTION {id} of {personalityCount} not answered.");
                // The walk stops at the first missing description so that a partial list is never
                // stored in the shared cache.
                return null;
            }

            personalities.Add(new DmxPersonality
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(personality.Description) ? $"Personality {id}" : personality.Description.Trim(),
                Length = personality.SlotCount
            });
        }

        LogService.Instance.Info("ArtNetService", $"Unknown device {device.Uid}: {personalities.Count} personality description(s) read in {stopwatch.ElapsedMilliseconds} ms.");
        return personalities;
    }

    private static string FormatMacAddress(byte[]? macAddress)
    {
        return macAddress is { Length: > 0 }
            ? string.Join(":", macAddress.Select(b => b.ToString("X2")))
            : string.Empty;
    }

    private static string ResolveNodeName(ArtNetNode node)
    {
        if (!string.IsNullOrWhiteSpace(node.LongName))
        {
            return node.LongName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(node.ShortName))
        {
            return node.ShortName.Trim();
        }

        return node.NodeIP.ToString();
    }

    private static RdmUid CreateControllerUid()
    {
        // Manufacturer ID 0x7FF0 with a random device ID.
        var deviceId = (uint)Random.Shared.Next(1, int.MaxValue);
        return new RdmUid(0x7FF0, deviceId);
    }
}
