/*
 * Keeps a table of RDM parameter descriptors, each pairing a parameter ID with a display name and
 * factories for the field layouts of GET/SET requests and responses. Writes go into a mutable
 * dictionary under a lock and discard a cached frozen snapshot. Reads use that snapshot and
 * rebuild it under the same lock when it is missing. CreateDefault fills a new registry with
 * standard parameters first and manufacturer parameters second. Each schema is a lambda returning
 * a collection expression, so every invocation builds a fresh element list rather than handing out
 * a shared one.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// Registry of known RDM Parameter IDs.
/// Maps PID → name + minimal parse descriptors.
/// Backed by a FrozenDictionary for read-only lookups.
/// </summary>
public sealed class RdmPidRegistry
{
    /// <summary>
    /// Mutable source of truth, keyed by ParameterId, so registering a second descriptor with an
    /// existing ID replaces the first (last write wins). Read and written only while holding _lock.
    /// </summary>
    private readonly Dictionary<RdmParameterId, RdmPidDescriptor> _descriptors = [];
    /// <summary>
    /// Cached read-only snapshot of _descriptors. Null means it has never been built or was
    /// invalidated by Register. TryGet and All read it without the lock; Register and Freeze write
    /// it under the lock.
    /// </summary>
    private FrozenDictionary<RdmParameterId, RdmPidDescriptor>? _frozen;
    /// <summary>
    /// Guards _descriptors together with the invalidation and rebuild of _frozen, so a snapshot is
    /// never built from a dictionary that is mid-update.
    /// </summary>
    private readonly Lock _lock = new();

    /// <summary>
    /// Each call returns an independent registry, so callers that add their own descriptors
    /// afterwards do not affect registries obtained from other calls.
    /// </summary>
    public static RdmPidRegistry CreateDefault()
    {
        var registry = new RdmPidRegistry();
        RegisterStandardPids(registry);
        // Runs after the standard set, so a manufacturer descriptor with the same ID as a standard
        // one would overwrite it through Register's last-write-wins rule.
        RegisterManufacturerPids(registry);
        return registry;
    }

    /// <summary>
    /// Adds or replaces a descriptor and drops the snapshot. For example, after registering A, a
    /// TryGet builds {A}. Registering B then clears _frozen, and the next read builds {A, B}. A
    /// reader already holding the old snapshot keeps seeing {A}.
    /// </summary>
    public void Register(RdmPidDescriptor descriptor)
    {
        // A null descriptor throws when its ParameterId is read; nothing is stored in that case.
        using var _ = _lock.EnterScope();
        _descriptors[descriptor.ParameterId] = descriptor;
        // Invalidate cached snapshot — will be rebuilt on next read
        _frozen = null;
    }

    /// <summary>
    /// Returns false with descriptor null for unknown IDs. When a snapshot exists, no lock is
    /// taken; only the first read after a Register pays for the rebuild in Freeze.
    /// </summary>
    public bool TryGet(RdmParameterId pid, [NotNullWhen(true)] out RdmPidDescriptor? descriptor)
    {
        // Works on a local copy of the snapshot, so a concurrent Register that sets _frozen to
        // null cannot change the dictionary this lookup uses.
        var snapshot = _frozen ?? Freeze();
        return snapshot.TryGetValue(pid, out descriptor);
    }

    /// <summary>
    /// Convenience form of TryGet that discards the bool; a miss yields null, so callers must
    /// null-check.
    /// </summary>
    public RdmPidDescriptor? Get(RdmParameterId pid)
    {
        TryGet(pid, out var d);
        return d;
    }

    /// <summary>
    /// Enumerates the values of one snapshot, so Register calls made during enumeration neither
    /// throw nor show up. Order follows the frozen dictionary, not registration order.
    /// </summary>
    public IEnumerable<RdmPidDescriptor> All => (_frozen ?? Freeze()).Values;

    /// <summary>
    /// Builds and caches the frozen snapshot. Safe to call concurrently —
    /// the lock scope is held for the duration so no registration can race.
    /// </summary>
    private FrozenDictionary<RdmParameterId, RdmPidDescriptor> Freeze()
    {
        // Taking the lock here serialises rebuilds with Register, so a snapshot never mixes states
        // from before and after a registration.
        using var _ = _lock.EnterScope();
        // The ??= re-checks under the lock: when two readers both saw null, the second finds the
        // first one's snapshot and reuses it instead of building again. ToFrozenDictionary copies
        // the entries, so later writes to _descriptors stay invisible until the next invalidation.
        return _frozen ??= _descriptors.ToFrozenDictionary();
    }

    /// <summary>
    /// Descriptors pass only the schemas they define, by parameter name. Directions that are not
    /// passed are left to the RdmPidDescriptor constructor's defaults.
    /// </summary>
    private static void RegisterStandardPids(RdmPidRegistry r)
    {
        // Supported Parameters — send as GET with no PD
        r.Register(new RdmPidDescriptor(
            RdmParameterId.SUPPORTED_PARAMETERS,
            "Supported Parameters",
            getRespSchema: () => [new PidByteArray("Supported PIDs")]));

        // Device Info — fixed 19-byte response
        r.Register(new RdmPidDescriptor(
            RdmParameterId.DEVICE_INFO,
            "Device Info",
            getRespSchema: () =>
            [
                new PidUInt16("RDM Protocol Version"),
                new PidUInt16("Device Model ID"),
                new PidUInt16("Product Category"),
                new PidUInt32("Software Version ID"),
                new PidUInt16("DMX Footprint"),
                new PidByte("DMX Personality Current"),
                new PidByte("DMX Personality Total"),
                new PidUInt16("DMX Start Address"),
                new PidUInt16("Sub-Device Count"),
                new PidByte("Sensor Count"),
            ]));

        // Device Label — variable string
        r.Register(new RdmPidDescriptor(
            RdmParameterId.DEVICE_LABEL,
            "Device Label",
            getRespSchema: () => [new PidString("Device Label")],
            setReqSchema: () => [new PidString("Device Label")]));

        // Software Version Label
        r.Register(new RdmPidDescriptor(
            RdmParameterId.SOFTWARE_VERSION_LABEL,
            "Software Version Label",
            getRespSchema: () => [new PidString("Software Version Label")]));

        // DMX Personality: GET returns current personality + total; SET takes a 1-byte index.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.DMX_PERSONALITY,
            "DMX Personality",
            getRespSchema: () => [new PidByte("Personality"), new PidByte("Number of Personalities")],
            setReqSchema: () => [new PidByte("Personality")]));

        // DMX Start Address: single UInt16.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.DMX_START_ADDRESS,
            "DMX Start Address",
            getRespSchema: () => [new PidUInt16("Start Address")],
            setReqSchema: () => [new PidUInt16("Start Address")]));

        // Factory Defaults: GET returns a single 0/1 flag; SET takes no parameter data.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.FACTORY_DEFAULTS,
            "Factory Defaults",
            getRespSchema: () => [new PidByte("Using Defaults")],
            setReqSchema: () => []));

        // Curve: GET returns current curve index + total curve count; SET takes a 1-byte index.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.CURVE,
            "Curve",
            getRespSchema: () => [new PidByte("Curve"), new PidByte("Number of Curves")],
            setReqSchema: () => [new PidByte("Curve")]));

        // Output Response Time: same shape as CURVE.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.OUTPUT_RESPONSE_TIME,
            "Output Response Time",
            getRespSchema: () => [new PidByte("Output Response Time"), new PidByte("Number of Response Times")],
            setReqSchema: () => [new PidByte("Output Response Time")]));

        // Modulation Frequency: same shape as CURVE / OUTPUT_RESPONSE_TIME.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.MODULATION_FREQUENCY,
            "Modulation Frequency",
            getRespSchema: () => [new PidByte("Modulation Frequency"), new PidByte("Number of Modulation Frequencies")],
            setReqSchema: () => [new PidByte("Modulation Frequency")]));

        // Device Hours: 32-bit counter.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.DEVICE_HOURS,
            "Device Hours",
            getRespSchema: () => [new PidUInt32("Device Hours")],
            setReqSchema: () => [new PidUInt32("Device Hours")]));

        // Display Invert: single boolean / mode byte (0=off, 1=on).
        r.Register(new RdmPidDescriptor(
            RdmParameterId.DISPLAY_INVERT,
            "Display Invert",
            getRespSchema: () => [new PidByte("Display Invert")],
            setReqSchema: () => [new PidByte("Display Invert")]));

        // Pan Invert: single boolean / mode byte (0=off, 1=on).
        r.Register(new RdmPidDescriptor(
            RdmParameterId.PAN_INVERT,
            "Pan Invert",
            getRespSchema: () => [new PidByte("Pan Invert")],
            setReqSchema: () => [new PidByte("Pan Invert")]));

        // Tilt Invert: single boolean / mode byte (0=off, 1=on).
        r.Register(new RdmPidDescriptor(
            RdmParameterId.TILT_INVERT,
            "Tilt Invert",
            getRespSchema: () => [new PidByte("Tilt Invert")],
            setReqSchema: () => [new PidByte("Tilt Invert")]));

        // IP V4 Static Address: UInt32 interface ID + UInt32 IP address + UInt8 subnet mask.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.IPV4_STATIC_ADDRESS,
            "IPv4 Static Address",
            getRespSchema: () => [new PidUInt32("Interface Identifier"), new PidUInt32("IPv4 Address"), new PidByte("Subnet Mask")],
            setReqSchema: () => [new PidUInt32("Interface Identifier"), new PidUInt32("IPv4 Address"), new PidByte("Subnet Mask")]));

        // Identify Device: single boolean byte (0=stop, 1=identify). GET responds with current state.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.IDENTIFY_DEVICE,
            "Identify Device",
            getRespSchema: () => [new PidByte("Identify State")],
            setReqSchema: () => [new PidByte("Identify State")]));

        // FTC Initiate
        IReadOnlyList<PidDataElement> FtcInitiateResponseElements() =>
        [
            new PidByte("Response Status"),
            new PidUInt32("Response Data"),
            new PidByte("Session ID"),
            new PidByte("File ID"),
            new PidUInt16("FTC Version"),
            new PidUInt32("File Size"),
            new PidUInt32("Capabilities Bit Field"),
            new PidUInt32("Data Offset"),
            new PidByte("Transfer Block Size"),
            new PidUInt32("Initial Delay Time"),
            new PidUInt16("Inter-Packet Delay Time"),
            new PidUInt32("Accumulated Byte Count"),
            new PidUInt16("Accumulated Byte Delay Time"),
            new PidUInt16("Validation Delay Time"),
            new PidUInt16("Max Inter-Packet Delay Time"),
        ];
        // GET and SET responses both call FtcInitiateResponseElements, so they stay identical by
        // construction. The GET request repeats the first four SET request fields; the SET request
        // additionally carries size, a fixed 16-byte data sample and two CRCs. Editing shared
        // fields means editing both request lambdas.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.FTC_INITIATE,
            "FTC Initiate",
            getRespSchema: () => FtcInitiateResponseElements(),
            setReqSchema: () =>
            [
                new PidByte("Session ID"),
                new PidByte("File ID"),
                new PidUInt16("FTC Version"),
                new PidUInt16("Transfer Flags"),
                new PidUInt32("File Size"),
                new PidFixedByteArray("First 16 Bytes of File Data", 16),
                new PidUInt16("File CRC"),
                new PidUInt16("Packet CRC"),
            ],
            setRespSchema: () => FtcInitiateResponseElements(),
            getReqSchema: () =>
            [
                new PidByte("Session ID"),
                new PidByte("File ID"),
                new PidUInt16("FTC Version"),
                new PidUInt16("Transfer Flags"),
            ]));

        // FTC Transfer Upload
        IReadOnlyList<PidDataElement> FtcTransferUploadResponseElements() =>
        [
            new PidByte("Response Status"),
            new PidUInt32("Response Data"),
            new PidUInt32("Data Offset"),
        ];
        // The response layout is shared between GET and SET through the local function. The SET
        // request carries session, offset and a PidFtcTransferDataWithCrc payload, while the GET
        // request needs only the session ID.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.FTC_TRANSFER_UPLOAD,
            "FTC Transfer Upload",
            getRespSchema: () => FtcTransferUploadResponseElements(),
            setReqSchema: () =>
            [
                new PidByte("Session ID"),
                new PidUInt32("Data Offset"),
                new PidFtcTransferDataWithCrc("Transfer Data"),
            ],
            setRespSchema: () => FtcTransferUploadResponseElements(),
            getReqSchema: () => [new PidByte("Session ID")]));

        // FTC Commit Firmware
        IReadOnlyList<PidDataElement> FtcCommitResponseElements() =>
        [
            new PidByte("Response Status"),
            new PidUInt32("Response Data"),
            new PidUInt16("Commit Flags"),
            new PidUInt16("Calculated File CRC"),
            new PidUid("Expected UID"),
        ];
        // The GET and SET requests list the same two fields but as separate lambdas, so a change
        // to one does not carry over to the other. Both responses share FtcCommitResponseElements,
        // which ends with a PidUid.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.FTC_COMMIT,
            "FTC Commit",
            getRespSchema: () => FtcCommitResponseElements(),
            setReqSchema: () =>
            [
                new PidByte("Session ID"),
                new PidUInt16("Commit Flags"),
            ],
            setRespSchema: () => FtcCommitResponseElements(),
            getReqSchema: () =>
            [
                new PidByte("Session ID"),
                new PidUInt16("Commit Flags"),
            ]));

        // FTC Cancel
        IReadOnlyList<PidDataElement> FtcCancelResponseElements() =>
        [
            new PidByte("Response Status"),
            new PidUInt32("Response Data"),
        ];
        // getRespSchema is passed as null explicitly and no GET request schema is given, so only
        // the SET direction has layouts here; the shared response function is used once.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.FTC_CANCEL,
            "FTC Cancel",
            getRespSchema: null,
            setReqSchema: () => [new PidByte("Session ID")],
            setRespSchema: () => FtcCancelResponseElements()));

        // FTC File List
        r.Register(new RdmPidDescriptor(
            RdmParameterId.FTC_FILELIST,
            "FTC File List",
            getRespSchema: () => [new PidFtcFileList("Files")]));

        // FTC Transfer Download
        // Response: response status, response data, session ID, transfer data with CRC
        // Request: session ID (1), command byte (1), data offset (4)
        r.Register(new RdmPidDescriptor(
            RdmParameterId.FTC_TRANSFER_DOWNLOAD,
            "FTC Transfer Download",
            getRespSchema: () =>
            [
                new PidByte("Response Status"),
                new PidUInt32("Response Data"),
                new PidByte("Session ID"),
                new PidFtcTransferDataWithCrc("Transfer Data"),
            ],
            getReqSchema: () =>
            [
                new PidByte("Session ID"),
                new PidByte("Command"),
                new PidUInt32("Data Offset"),
            ]));
    }

    /// <summary>
    /// Registers vendor-specific PIDs.
    /// The majority use a single-byte setting convention (NETWORK_PROTOCOL schema).
    /// </summary>
    private static void RegisterManufacturerPids(RdmPidRegistry r)
    {
        // Shared descriptor factory for the PIDs that follow
        // the NETWORK_PROTOCOL single-byte convention.
        static RdmPidDescriptor ByteSetting(RdmParameterId pid, string name) => new(
            pid,
            name,
            getRespSchema: () => [new PidByte("Setting")],
            setReqSchema: () => [new PidByte("Setting")]);

        // ByteSetting builds a new descriptor per call, and its lambdas create a fresh single
        // "Setting" byte element each time they run. Every PID registered this way therefore has
        // one byte for both GET response and SET request.
        r.Register(ByteSetting(RdmParameterId.NETWORK_PROTOCOL, "Network Protocol"));

        // Art-Net Universe — UInt16
        r.Register(new RdmPidDescriptor(
            RdmParameterId.ARTNET_UNIVERSE,
            "Art-Net Universe",
            getRespSchema: () => [new PidUInt16("Universe")],
            setReqSchema: () => [new PidUInt16("Universe")]));

        // sACN Universe — UInt16
        r.Register(new RdmPidDescriptor(
            RdmParameterId.SACN_UNIVERSE,
            "sACN Universe",
            getRespSchema: () => [new PidUInt16("Universe")],
            setReqSchema: () => [new PidUInt16("Universe")]));

        // Same single-byte layout as NETWORK_PROTOCOL; only the ID and display name differ.
        r.Register(ByteSetting(RdmParameterId.NETWORK_SIGNAL_ROUTING, "Network Signal Routing"));

        // Single-byte setting; the byte's meaning is left to the consumer, since the schema names
        // it only "Setting".
        r.Register(ByteSetting(RdmParameterId.WIRELESS_STATE, "Wireless State"));

        // Single-byte setting, shaped like the other ByteSetting entries.
        r.Register(ByteSetting(RdmParameterId.WIRELESS_OPERATING_MODE, "Wireless Operating Mode"));

        // Wireless Linking Key — UInt32
        r.Register(new RdmPidDescriptor(
            RdmParameterId.WIRELESS_LINKING_KEY,
            "Wireless Linking Key",
            getRespSchema: () => [new PidUInt32("Wireless Linking Key")],
            setReqSchema: () => [new PidUInt32("Wireless Linking Key")]));

        // The linking-key mode and both unit variants share the single-byte layout, unlike
        // WIRELESS_LINKING_KEY above, which uses a UInt32.
        r.Register(ByteSetting(RdmParameterId.WIRELESS_LINKING_KEY_MODE, "Wireless Linking Key Mode"));
        r.Register(ByteSetting(RdmParameterId.WIRELESS_LINKING_KEY_UNIT_CRMX, "Wireless Linking Key Unit CRMX"));
        r.Register(ByteSetting(RdmParameterId.WIRELESS_LINKING_KEY_UNIT_CRMX2, "Wireless Linking Key Unit CRMX2"));

        // Three bytes in fixed order red, green, blue, identical for GET response and SET request;
        // reordering one list without the other would swap channels between read and write.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.WIRELESS_UNI_META_CCODE,
            "Wireless Universe Meta Color Code",
            getRespSchema: () => [new PidByte("Red"), new PidByte("Green"), new PidByte("Blue")],
            setReqSchema: () => [new PidByte("Red"), new PidByte("Green"), new PidByte("Blue")]));

        // A single string field in both directions, the same shape as Device Label.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.WIRELESS_UNI_META_NAME,
            "Wireless Universe Meta Name",
            getRespSchema: () => [new PidString("Universe Name")],
            setReqSchema: () => [new PidString("Universe Name")]));

        // This run of entries all go through ByteSetting, so any change to that factory changes
        // every one of them at once. To give one of them a different layout, replace its call with
        // an explicit RdmPidDescriptor.
        r.Register(ByteSetting(RdmParameterId.WIRELESS_SIGNAL_ROUTING, "Wireless Signal Routing"));
        r.Register(ByteSetting(RdmParameterId.DISPLAY_OFF_TIMER, "Display Off Timer"));
        r.Register(ByteSetting(RdmParameterId.DISPLAY_AUTOLOCK, "Display Autolock"));
        r.Register(ByteSetting(RdmParameterId.REDSHIFT, "Redshift"));
        r.Register(ByteSetting(RdmParameterId.COLOR_OPTIMIZATION_MODE, "Color Optimization Mode"));
        r.Register(ByteSetting(RdmParameterId.COLOR_COLOR_SPACE, "Color Space"));
        r.Register(ByteSetting(RdmParameterId.COLOR_WHITEPOINT, "Color Whitepoint"));
        r.Register(ByteSetting(RdmParameterId.COLOR_CCT_BRIGHTNESS, "Color CCT Brightness"));
        // Despite its name, Pan Angle is stored as a single byte through ByteSetting, not a wider
        // integer.
        r.Register(ByteSetting(RdmParameterId.PAN_ANGLE, "Pan Angle"));
        r.Register(ByteSetting(RdmParameterId.PAN_TILT_FEEDBACK, "Pan/Tilt Feedback"));
        r.Register(ByteSetting(RdmParameterId.PAN_TILT_BLACKOUT, "Pan/Tilt Blackout"));
        r.Register(ByteSetting(RdmParameterId.SILENT_MOVEMENT, "Silent Movement"));
        r.Register(ByteSetting(RdmParameterId.PAN_TILT_RESET_MODE, "Pan/Tilt Reset Mode"));
        // The gobo and color wheel entries differ only in ID and name; all use the one-byte
        // "Setting" field.
        r.Register(ByteSetting(RdmParameterId.GOBOW_POSITION, "Gobo Wheel Position"));
        r.Register(ByteSetting(RdmParameterId.GOBOW_MOVEMENT, "Gobo Wheel Movement"));
        r.Register(ByteSetting(RdmParameterId.GOBOW_COLORCORRECTION, "Gobo Wheel Color Correction"));
        r.Register(ByteSetting(RdmParameterId.COLORW_POSITION, "Color Wheel Position"));
        r.Register(ByteSetting(RdmParameterId.COLORW_MOVEMENT, "Color Wheel Movement"));
        r.Register(ByteSetting(RdmParameterId.WHEEL_BLACKOUT, "Wheel Blackout"));
        // Same one-byte layout as the wheel entries above.
        r.Register(ByteSetting(RdmParameterId.FRAMING_CONTROL, "Framing Control"));
        r.Register(ByteSetting(RdmParameterId.SUNPROTECTION, "Sun Protection"));
        r.Register(ByteSetting(RdmParameterId.FAN_MODE, "Fan Mode"));
        r.Register(ByteSetting(RdmParameterId.SIGNAL_FAIL, "Signal Fail"));
        // Last of the ByteSetting run before the entries with custom layouts.
        r.Register(ByteSetting(RdmParameterId.PIXEL_MIRROR, "Pixel Mirror"));

        // Clear Error Log — SET-only command PID
        r.Register(new RdmPidDescriptor(
            RdmParameterId.CLEAR_ERROR_LOG,
            "Clear Error Log",
            setReqSchema: () => [new PidUInt16("Key")]));

        // Firmware Versions — GET response only
        r.Register(new RdmPidDescriptor(
            RdmParameterId.FIRMWARE_VERSIONS,
            "Firmware Versions",
            getRespSchema: () => [new PidStringList16("Firmware Versions")]));

        // Placed after entries with other layouts; position in this method does not affect lookup,
        // which is keyed by ID.
        r.Register(ByteSetting(RdmParameterId.WIRELESS_MODULE, "Wireless Module"));

        // Runtime Counters (all four counters as a single composite descriptor)
        // Response: four UInt16 counters.
        r.Register(new RdmPidDescriptor(
            RdmParameterId.RUNTIME_COUNTERS,
            "Runtime Counters",
            getRespSchema: () =>
            [
                new PidUInt16("Total Runtime Counter"),
                new PidUInt16("Operation Hours Counter"),
                new PidUInt16("LED Hours Counter"),
                new PidUInt16("Service Hours Counter"),
            ]));

        // Serial Number — UInt32
        r.Register(new RdmPidDescriptor(
            RdmParameterId.SERIAL_NUMBER,
            "Serial Number",
            getRespSchema: () => [new PidUInt32("Serial Number")]));
    }
}
