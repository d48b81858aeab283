/*
 * Simulates an in-memory set of Art-Net nodes with RDM fixtures, exposed as a lazily created
 * singleton. The device list is built once in the constructor: three nodes with the three fixture
 * models each, plus one unknown fixture on the first node, for ten devices. Changes are kept in
 * per-UID override dictionaries guarded by _syncRoot, and getters fall back to the device's
 * construction values when no override exists. A firmware upload runs a timed stage sequence for
 * each target concurrently and reports progress. On completion it raises the software version and
 * marks the device as rebooting for RebootDuration, during which it reads as offline and parameter
 * reads and writes fail.
 */
using System.Diagnostics;
using System.Net;
using CalraNo.telrebex;
using CalraNo.telrebex.RDM;
using CalraNo.telrebex.RDM.Ftc;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Models.Firmware;

namespace LanteTra.Services;

/// <summary>
/// Provides simulated Art-Net nodes and RDM fixtures for demo mode, including
/// simulated addresses, personalities, labels and firmware transfers.
/// </summary>
public sealed class DemoModeService
{
    public static readonly TimeSpan ResponseDelay = TimeSpan.FromMilliseconds(120);

    private const int NodeCount = 3;
    private const ushort DemoManufacturerId = 0x08A4;
    private const string DemoMessage = "Demo mode";
    private const string CancelledMessage = "Upload cancelled.";

    /// <summary>
    /// Filled only by CreateDevices; every setter first checks membership here, so unknown UIDs are
    /// rejected with false or null.
    /// </summary>
    private readonly List<DemoDevice> _devices = [];
    private readonly HashSet<RdmUid> _identifying = [];
    /// <summary>
    /// Entries are never removed; IsRebooting compares the stored deadline with the current time,
    /// so an expired entry simply reads as online again.
    /// </summary>
    private readonly Dictionary<RdmUid, DateTimeOffset> _rebootingUntil = [];
    /// <summary>
    /// While a UID is in this set, GetDevices reports null details for it and
    /// GetSoftwareVersionLabel returns null.
    /// </summary>
    private readonly HashSet<RdmUid> _invalidatedDetails = [];
    /// <summary>
    /// Override maps: a missing key means the DemoDevice default, or personality 1, applies.
    /// Factory reset clears the address, personality, label and parameter maps but leaves installed
    /// software versions.
    /// </summary>
    private readonly Dictionary<RdmUid, string> _softwareVersions = [];
    private readonly Dictionary<RdmUid, ushort> _startAddresses = [];
    private readonly Dictionary<RdmUid, byte> _personalities = [];
    private readonly Dictionary<RdmUid, string> _deviceLabels = [];
    /// <summary>
    /// Holds only PIDs other than personality and start address, which are routed to their own
    /// maps.
    /// </summary>
    private readonly Dictionary<(RdmUid Uid, ushort Pid), int> _parameterValues = [];
    private readonly object _syncRoot = new();

    /// <summary>
    /// One complete Zenit G2 line, addressed consecutively from DMX 1 on every
    /// demo node.
    /// </summary>
    private static readonly (string Name, ushort DeviceId, ushort Footprint, string SoftwareVersion)[] FixtureModels =
    [
        ("Zenit W300 G2", 308, 4, "V1.4.2"),
        ("Zenit W600 G2", 307, 4, "V1.4.2"),
        ("Zenit W1200 G2", 306, 4, "V1.5.0"),
    ];

    /// <summary>
    /// A fixture model that is reported as an unknown FTC fixture.
    /// </summary>
    private static readonly (string Name, ushort DeviceId, ushort Footprint, string SoftwareVersion)
        UnknownFtcFixture = ("Unknown FTC Fixture", 0x7FF0, 8, "V1.0.0");

    /// <summary>
    /// Lazy&lt;T&gt; with its default mode is thread-safe, so only one instance and one device list
    /// are ever created.
    /// </summary>
    private static readonly Lazy<DemoModeService> LazyInstance = new(() => new DemoModeService());
    private static readonly TimeSpan RebootDuration = TimeSpan.FromSeconds(12);

    private DemoModeService()
    {
        CreateDevices();
    }

    public static DemoModeService Instance => LazyInstance.Value;

    /// <summary>
    /// All values come from one pass under the lock, so a snapshot never mixes states from before
    /// and after a concurrent change.
    /// </summary>
    public IReadOnlyList<ArtNetDeviceSnapshot> GetDevices()
    {
        DateTimeOffset now;
        lock (_syncRoot)
        {
            now = DateTimeOffset.UtcNow;
            // Personality count is fixed at 16 and the description is "personality/16"; the online
            // flag is the inverse of the reboot check using the single timestamp taken above.
            return _devices.Select(device => new ArtNetDeviceSnapshot(
                    device.Uid,
                    device.NodeName,
                    device.NodeIP,
                    device.Universe,
                    _invalidatedDetails.Contains(device.Uid) ? null : new ArtNetDeviceDetails(
                        GetDeviceLabel(device),
                        GetStartAddress(device),
                        device.Footprint,
                        GetPersonality(device.Uid),
                        16,
                        $"{GetPersonality(device.Uid)}/16",
                        GetSoftwareVersion(device),
                        GetDemoModelId(device.Uid),
                        ToSoftwareVersionId(GetSoftwareVersion(device)),
                        IsUnknownFtcFixture(device.Uid),
                        null),
                    !IsRebooting(device.Uid, now)))
                .ToList();
        }
    }

    /// <summary>
    /// False while a fixture is rebooting after a completed firmware transfer.
    /// </summary>
    public bool IsDeviceOnline(RdmUid uid)
    {
        lock (_syncRoot)
        {
            return !IsRebooting(uid, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Reads _rebootingUntil without locking, so callers must already hold _syncRoot.
    /// </summary>
    private bool IsRebooting(RdmUid uid, DateTimeOffset now) =>
        _rebootingUntil.TryGetValue(uid, out DateTimeOffset until) && until > now;

    private void StartReboot(RdmUid uid)
    {
        lock (_syncRoot)
        {
            _rebootingUntil[uid] = DateTimeOffset.UtcNow + RebootDuration;
        }
    }

    /// <summary>
    /// Lets a workflow discard hardware-derived details and refresh them later.
    /// </summary>
    public void InvalidateDeviceDetails(RdmUid uid)
    {
        lock (_syncRoot)
        {
            _invalidatedDetails.Add(uid);
        }
    }

    public void RefreshDeviceDetails(RdmUid uid)
    {
        lock (_syncRoot)
        {
            _invalidatedDetails.Remove(uid);
        }
    }

    private string GetSoftwareVersion(DemoDevice device) =>
        _softwareVersions.TryGetValue(device.Uid, out string? version) ? version : device.SoftwareVersion;

    private ushort GetStartAddress(DemoDevice device) =>
        _startAddresses.TryGetValue(device.Uid, out ushort startAddress) ? startAddress : device.DmxStartAddress;

    private byte GetPersonality(RdmUid uid) =>
        _personalities.TryGetValue(uid, out byte personality) ? personality : (byte)1;

    private string GetDeviceLabel(DemoDevice device) =>
        _deviceLabels.TryGetValue(device.Uid, out string? label) ? label : device.Label;

    public bool SetDmxStartAddress(RdmUid uid, ushort startAddress)
    {
        lock (_syncRoot)
        {
            // Linear scan over the ten devices; the same membership guard repeats in each setter.
            if (_devices.All(device => !device.Uid.Equals(uid)))
                return false;

            _startAddresses[uid] = startAddress;
            return true;
        }
    }

    public bool SetPersonality(RdmUid uid, byte personality)
    {
        lock (_syncRoot)
        {
            if (_devices.All(device => !device.Uid.Equals(uid)))
                return false;

            _personalities[uid] = personality;
            return true;
        }
    }

    public bool SetDeviceLabel(RdmUid uid, string label)
    {
        lock (_syncRoot)
        {
            if (_devices.All(device => !device.Uid.Equals(uid)))
                return false;

            // Labels longer than 32 characters are cut to their first 32; shorter ones are stored
            // unchanged.
            _deviceLabels[uid] = label.Length > 32 ? label[..32] : label;
            return true;
        }
    }

    public int? GetParameterValue(RdmUid uid, ushort pid)
    {
        lock (_syncRoot)
        {
            DemoDevice? device = _devices.FirstOrDefault(d => d.Uid.Equals(uid));
            // A rebooting device answers nothing, mirroring a fixture that is offline.
            if (device == null || IsRebooting(uid, DateTimeOffset.UtcNow))
                return null;

            switch ((RdmParameterId)pid)
            {
                case RdmParameterId.DmxPersonality:
                    return GetPersonality(uid);
                case RdmParameterId.DmxStartAddress:
                    return GetStartAddress(device);
            }

            // Falls back to the product definition's default, and returns null when the product or
            // this PID is not defined for the UID.
            return _parameterValues.TryGetValue((uid, pid), out int value)
                ? value
                : FindParameterDefinition(uid, pid)?.DefaultValue;
        }
    }

    public bool SetParameterValue(RdmUid uid, ushort pid, int value)
    {
        // These two PIDs are dispatched before taking the lock because the target setters lock
        // themselves. They skip the reboot and definition checks below, and the casts truncate, so
        // 300 becomes personality 44 and 70000 becomes address 4464.
        switch ((RdmParameterId)pid)
        {
            case RdmParameterId.DmxPersonality:
                return SetPersonality(uid, (byte)value);
            case RdmParameterId.DmxStartAddress:
                return SetDmxStartAddress(uid, (ushort)value);
        }

        lock (_syncRoot)
        {
            if (_devices.All(device => !device.Uid.Equals(uid)) ||
                IsRebooting(uid, DateTimeOffset.UtcNow) || FindParameterDefinition(uid, pid) == null)
            {
                return false;
            }

            // One demo fixture per node acknowledges writes without storing them.
            if (!IgnoresParameterWrites(uid))
                _parameterValues[(uid, pid)] = value;
            return true;
        }
    }

    /// <summary>
    /// The low byte of DeviceId is model index + 1, so this matches the third model on every node;
    /// the unknown fixture's low byte 0xF1 never matches.
    /// </summary>
    private static bool IgnoresParameterWrites(RdmUid uid) =>
        (uid.DeviceId & 0xFF) == FixtureModels.Length;

    /// <summary>
    /// Product lookup uses the six-byte wire form of the UID; the result decides both whether a PID
    /// can be written and its default value.
    /// </summary>
    private static DeviceParameterDefinition? FindParameterDefinition(RdmUid uid, ushort pid)
    {
        byte[] uidBytes = new byte[6];
        uid.WriteTo(uidBytes);
        ProductInfo? product = ProductInfoService.Instance.FindByRdmUid(uidBytes);
        if (product == null)
            return null;

        return product.RdmParameters.FirstOrDefault(definition => definition.Pid == pid);
    }

    public bool ResetToFactoryDefaults(RdmUid uid)
    {
        lock (_syncRoot)
        {
            if (_devices.All(device => !device.Uid.Equals(uid)))
                return false;

            _startAddresses.Remove(uid);
            _personalities.Remove(uid);
            _deviceLabels.Remove(uid);
            _identifying.Remove(uid);
            // Matching keys are copied with ToList first because removing from a dictionary while
            // enumerating its keys would throw.
            foreach ((RdmUid Uid, ushort Pid) key in _parameterValues.Keys.Where(key => key.Uid.Equals(uid)).ToList())
                _parameterValues.Remove(key);
            return true;
        }
    }

    /// <summary>
    /// Returns 0 when the label does not parse, and 0 is what ArtNetDeviceDetails then receives.
    /// </summary>
    private static uint ToSoftwareVersionId(string versionLabel) =>
        FirmwareVersion.TryParseLabel(versionLabel, out uint versionId) ? versionId : 0u;

    public string? GetSoftwareVersionLabel(RdmUid uid)
    {
        lock (_syncRoot)
        {
            if (_invalidatedDetails.Contains(uid))
                return null;

            DemoDevice? device = _devices.FirstOrDefault(d => d.Uid.Equals(uid));
            return device == null ? null : GetSoftwareVersion(device);
        }
    }

    private void ApplyUpdatedSoftwareVersion(RdmUid uid, uint installedVersionId)
    {
        lock (_syncRoot)
        {
            DemoDevice? device = _devices.FirstOrDefault(d => d.Uid.Equals(uid));
            if (device == null)
                return;

            // A nonzero installed id from the caller wins and is formatted as the new label.
            if (installedVersionId != 0)
            {
                _softwareVersions[uid] = FirmwareVersion.Format(installedVersionId);
                return;
            }

            if (!FirmwareVersion.TryParseLabel(GetSoftwareVersion(device), out uint currentVersionId))
                return;

            // Otherwise the byte at bits 8–15 is incremented with all other bits kept, for example
            // 0x010402 becomes 0x010502. At 255 the version is left unchanged instead of carrying
            // into the next byte.
            byte minor = (byte)(currentVersionId >> 8);
            if (minor == byte.MaxValue)
                return;

            _softwareVersions[uid] = FirmwareVersion.Format((currentVersionId & 0xFFFF00FFu) | ((minor + 1u) << 8));
        }
    }

    public IReadOnlyList<ArtNetPortSnapshot> GetPorts()
    {
        lock (_syncRoot)
        {
            // Grouping by IP text and universe yields one port per node here, since each node uses
            // a single universe; ports are ordered by node name case-insensitively, and the
            // remaining fields are fixed zeros and empty strings.
            return _devices
                .GroupBy(device => (device.NodeIP.ToString(), device.Universe))
                .Select(group => group.First())
                .Select(device => new ArtNetPortSnapshot(
                    device.NodeIP,
                    device.Universe,
                    device.NodeName,
                    1,
                    "",
                    "",
                    null,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    "",
                    null))
                .OrderBy(port => port.NodeName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public bool SetIdentify(RdmUid uid, bool identify)
    {
        lock (_syncRoot)
        {
            // Identify state is only recorded in _identifying; factory reset also clears it.
            if (_devices.All(device => !device.Uid.Equals(uid)))
                return false;

            if (identify)
                _identifying.Add(uid);
            else
                _identifying.Remove(uid);
            return true;
        }
    }

    public async Task<IReadOnlyList<FtcUploadResult>> UploadFirmwareAsync(
        IReadOnlyList<RdmUid> uids,
        byte[] fileData,
        IProgress<FtcUploadProgress>? progress,
        CancellationToken cancellationToken,
        Func<RdmUid, CancellationToken>? deviceCancellation = null,
        uint installedVersionId = 0)
    {
        ArgumentNullException.ThrowIfNull(uids);
        ArgumentNullException.ThrowIfNull(fileData);

        HashSet<RdmUid> knownUids;
        lock (_syncRoot)
        {
            knownUids = [.. _devices.Select(device => device.Uid)];
        }

        // Unknown UIDs are dropped silently while input order and duplicates are kept, so a
        // repeated UID gets its own concurrent simulation.
        List<RdmUid> targets = uids.Where(knownUids.Contains).ToList();
        if (targets.Count == 0)
            throw new InvalidOperationException("None of the selected devices is currently known.");

        // Only the file's length is used. An empty file is treated as 1 byte so progress and
        // results still report a nonzero total.
        long totalBytes = Math.Max((long)fileData.Length, 1L);
        List<CancellationTokenSource> linked = new(targets.Count);
        try
        {
            List<Task<FtcUploadResult>> uploads = new(targets.Count);
            for (int index = 0; index < targets.Count; index++)
            {
                RdmUid uid = targets[index];
                // When per-device cancellation is given, the linked token lets either the global
                // token or that device's own token stop just this simulation.
                CancellationToken token = cancellationToken;
                if (deviceCancellation != null)
                {
                    CancellationTokenSource source =
                        CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deviceCancellation(uid));
                    linked.Add(source);
                    token = source.Token;
                }

                // The session id is the 1-based position cast to a byte, so it wraps to 0 at the
                // 256th target.
                uploads.Add(SimulateUploadAsync(uid, (byte)(index + 1), totalBytes, installedVersionId, progress, token));
            }

            // Each simulation catches its own cancellation and returns a Cancelled result, so
            // WhenAll yields one result per target instead of faulting.
            return await Task.WhenAll(uploads).ConfigureAwait(false);
        }
        finally
        {
            // Linked sources are disposed only after every simulation has ended, because their
            // tokens are in use until then.
            foreach (CancellationTokenSource source in linked)
                source.Dispose();
        }
    }

    private async Task<FtcUploadResult> SimulateUploadAsync(RdmUid uid, byte sessionId, long totalBytes,
        uint installedVersionId, IProgress<FtcUploadProgress>? progress, CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Random.Next excludes its upper bound, giving 30 to 40 seconds. With 35 s, transfer takes
        // 28 s and each stage 1.4 s; seven stage waits follow, so the real total is 37.8 s.
        TimeSpan duration = TimeSpan.FromSeconds(Random.Shared.Next(30, 41));
        TimeSpan transferDuration = duration * 0.8;
        TimeSpan stageDuration = (duration - transferDuration) / 5d;

        try
        {
            Publish(uid, sessionId, totalBytes, FtcUploadState.Pending, 0, DemoMessage, progress, stopwatch);
            foreach (FtcUploadState state in new[]
                     {
                         FtcUploadState.Preparing, FtcUploadState.RequestingSession,
                         FtcUploadState.SessionOpened, FtcUploadState.Erasing
                     })
            {
                Publish(uid, sessionId, totalBytes, state, 0, DemoMessage, progress, stopwatch);
                await Task.Delay(stageDuration, cancellationToken).ConfigureAwait(false);
            }

            TimeSpan blockDelay = transferDuration / 100d;
            // One step per percent. Bytes are computed with integer division, so a 1000-byte file
            // at 37 % reports 370.
            for (int percent = 1; percent <= 100; percent++)
            {
                await Task.Delay(blockDelay, cancellationToken).ConfigureAwait(false);
                Publish(uid, sessionId, totalBytes, FtcUploadState.Transferring, totalBytes * percent / 100, DemoMessage,
                    progress, stopwatch);
            }

            Publish(uid, sessionId, totalBytes, FtcUploadState.Verifying, totalBytes, DemoMessage, progress, stopwatch);
            await Task.Delay(stageDuration, cancellationToken).ConfigureAwait(false);
            Publish(uid, sessionId, totalBytes, FtcUploadState.Finalizing, totalBytes, DemoMessage, progress, stopwatch);
            await Task.Delay(stageDuration, cancellationToken).ConfigureAwait(false);
            Publish(uid, sessionId, totalBytes, FtcUploadState.Installing, totalBytes, DemoMessage, progress, stopwatch);
            await Task.Delay(stageDuration, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled result reports zero bytes transferred even if cancellation arrived
            // mid-transfer.
            stopwatch.Stop();
            Publish(uid, sessionId, totalBytes, FtcUploadState.Cancelled, 0, CancelledMessage, progress, stopwatch);
            return new FtcUploadResult
            {
                Uid = uid,
                SessionId = sessionId,
                Success = false,
                FinalState = FtcUploadState.Cancelled,
                BytesTransferred = 0,
                TotalBytes = totalBytes,
                Duration = stopwatch.Elapsed,
                Message = CancelledMessage
            };
        }

        // Completed is reported before the version change and reboot take effect, so a listener
        // reacting to it may still see the old version and an online device.
        Publish(uid, sessionId, totalBytes, FtcUploadState.Completed, totalBytes, DemoMessage, progress, stopwatch);
        stopwatch.Stop();
        ApplyUpdatedSoftwareVersion(uid, installedVersionId);
        StartReboot(uid);
        return new FtcUploadResult
        {
            Uid = uid,
            SessionId = sessionId,
            Success = true,
            FinalState = FtcUploadState.Completed,
            BytesTransferred = totalBytes,
            TotalBytes = totalBytes,
            Duration = stopwatch.Elapsed,
            Message = DemoMessage
        };
    }

    private void CreateDevices()
    {
        for (int node = 0; node < NodeCount; node++)
        {
            string nodeName = $"Demo Node {node + 1}";
            // Each node has one IP and one universe, and all three of its fixtures share them.
            IPAddress nodeIp = new(new byte[] { 10, 0, 0, (byte)(101 + node) });
            ushort universe = (ushort)node;

            for (int model = 0; model < FixtureModels.Length; model++)
            {
                (string name, ushort modelId, ushort footprint, string softwareVersion) = FixtureModels[model];
                // The upper 16 bits hold the model id and the lower 16 bits hold (node+1)*256 +
                // model+1; for example, node index 1 with model index 2 (id 306) gives 0x01320203.
                uint deviceId = (uint)modelId << 16 | (uint)((node + 1) * 256 + model + 1);
                // Start addresses are 1 + model index × footprint, so with 4-channel footprints
                // the fixtures sit at 1, 5 and 9.
                _devices.Add(new DemoDevice(
                    new RdmUid(DemoManufacturerId, deviceId),
                    nodeName,
                    nodeIp,
                    universe,
                    $"{name} #{model + 1}",
                    (ushort)(1 + model * footprint),
                    footprint,
                    softwareVersion));
            }
        }

        (string unknownName, ushort unknownModelId, ushort unknownFootprint, string unknownVersion) = UnknownFtcFixture;
        // The unknown fixture joins the first node. Its start address is 1 + 3 × 4 = 13, right
        // after the three 4-channel fixtures, and its low word 0x1F1 keeps its UID distinct.
        DemoDevice firstDevice = _devices[0];
        _devices.Add(new DemoDevice(
            new RdmUid(DemoManufacturerId, (uint)unknownModelId << 16 | 0x1F1u),
            firstDevice.NodeName,
            firstDevice.NodeIP,
            firstDevice.Universe,
            unknownName,
            (ushort)(1 + FixtureModels.Length * 4),
            unknownFootprint,
            unknownVersion));
    }

    private static bool IsUnknownFtcFixture(RdmUid uid) =>
        GetDemoModelId(uid) == UnknownFtcFixture.DeviceId;

    /// <summary>
    /// Reads back the model id that CreateDevices placed in the upper 16 bits of DeviceId.
    /// </summary>
    private static ushort GetDemoModelId(RdmUid uid) => (ushort)(uid.DeviceId >> 16);

    /// <summary>
    /// Does nothing when no progress sink is given; FileId is always 1 and Elapsed is read from the
    /// caller's stopwatch at report time.
    /// </summary>
    private static void Publish(RdmUid uid, byte sessionId, long totalBytes, FtcUploadState state, long bytes, string message,
        IProgress<FtcUploadProgress>? progress, System.Diagnostics.Stopwatch stopwatch)
    {
        progress?.Report(new FtcUploadProgress
        {
            Uid = uid,
            SessionId = sessionId,
            FileId = 1,
            State = state,
            BytesTransferred = bytes,
            TotalBytes = totalBytes,
            Elapsed = stopwatch.Elapsed,
            Message = message
        });
    }

    /// <summary>
    /// Holds the construction-time defaults only; every later change lives in the service's
    /// override dictionaries keyed by Uid.
    /// </summary>
    private sealed record DemoDevice(
        RdmUid Uid,
        string NodeName,
        IPAddress NodeIP,
        ushort Universe,
        string Label,
        ushort DmxStartAddress,
        ushort Footprint,
        string SoftwareVersion);
}
