/*
 * Ties one Art-Net universe on a controller port to its RDM devices. Art-Net TOD replies feed
 * ReportedUids, and the subscriptions set up in Initialize turn added and removed UIDs into device
 * revival, moving, creation or timeout. The same reports flag a short discovery window that pauses
 * the queued RDM socket, and a bus lock on the universe suppresses pings. Devices that stay
 * disconnected are moved into a cache shared by every universe, so they can be revived later,
 * possibly on another port. SendDMX and RequestFlush send single Art-Net packets to the
 * controller's endpoint.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using ArtNet.Packets;
using Core;
using Core.Ext;
using Core.Misc;
using DeviceModel.Model;
using DynamicData;
using Metalama.Patterns.Memoization;
using RDM;
using RDM.PID;
using RDM.PID.PD;
using ReactiveUI;

namespace ArtNet;

public class ArtNetUniverse : CComponent, ArtNetComponent
{
    /// <summary>
    /// Milliseconds that DiscoveryActive stays true after the last TOD report that carried an
    /// unseen UID.
    /// </summary>
    protected static int ART_TOD_BUS_LOCK_INTERVAL = 1000;
    
    /// <summary>
    /// Set from the discovery window built in Initialize; its Changed stream starts and stops the
    /// RDM socket.
    /// </summary>
    [Internal]
    public IProperty<bool> DiscoveryActiveProperty;

    /// <summary>
    /// Mirrors the universe bus lock; UidPingLoop waits while it is true.
    /// </summary>
    [Internal]
    public IProperty<bool> PingSuppressedProperty;

    public bool PingSuppressed
    {
        get
        {
            return PingSuppressedProperty.Value;
        }
        set
        {
            PingSuppressedProperty.Value = value;
        }
    }

    public ArtNetInterface Interface => this.FindComponentInParents<ArtNetInterface>();
    public Controller Controller => this.FindParent<Controller>();
    public RDMModel RdmModel => this.FindParent<RDMModel>();
    public Universe Universe => Base<Universe>();
    
    /// <summary>
    /// Created on first access with the interface found in the parents, then reused for every RDM
    /// request and for DMX sends.
    /// </summary>
    [Memoize]
    public QueuedRDMSocket RDMSocket => field ??= new(Interface);
    public Port Port => Base<Universe>().Port;

    public bool DiscoveryActive
    {
        get
        {
            return DiscoveryActiveProperty.Value;
        }
        set
        {
            DiscoveryActiveProperty.Value = value;
        }
    }

    /// <summary>
    /// One byte per DMX slot of the universe's 512; SendDMX sends the array as it stands.
    /// </summary>
    public byte[] DmxChannelData = new byte[512];
    /// <summary>
    /// Emits a TOD report only when it holds at least one UID that ReportedUids does not yet
    /// contain.
    /// </summary>
    protected Subject<ArtTodData> NewUidsReceived = new();
    /// <summary>
    /// Keyed by the UID's long form, so a repeated UID replaces its entry instead of adding a
    /// second one.
    /// </summary>
    public SourceCache<RdmUid, long> ReportedUids = new(uid => uid.ToLong());
    
    /// <summary>
    /// Static, so it is shared by all universes: a device cached by one universe can be revived by
    /// another that reports the same UID.
    /// </summary>
    protected static ConcurrentDictionary<RdmUid, Device> LostDevices = new();
    protected static TimeSpan DEVICE_TIMEOUT_BEFORE_CACHE = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Holds UIDs whose device is being built, so a UID reported again during construction does not
    /// start a second build.
    /// </summary>
    internal ConcurrentDictionary<RdmUid, Device> InConstruction = new();

    // For cancellation of background tasks
    protected CancellationTokenSource DisposeCancellation = new();

    // DMX sequence numbering for Art-Net packets (1-255)
    protected byte DmxSequenceNumber = 1;

    public ArtNetUniverse()
    {
        // Both properties start false: pings are allowed and the RDM socket is not paused.
        PingSuppressedProperty = AddCompileTimeProperty(nameof(PingSuppressed), false);
        DiscoveryActiveProperty = AddCompileTimeProperty(nameof(DiscoveryActive), false);
    }


    public override void Initialize()
    {
        Log.Assert($"Universe {Controller.Name}:{Port.UniAddress} detected.");

        // Each qualifying report yields true at once and false after the interval; Switch drops
        // the pending false when a newer report arrives. Reports at 0 ms and 600 ms keep discovery
        // active until 1600 ms, and DistinctUntilChanged passes only the edges.
        Observable.Switch(NewUidsReceived
            .Select(_ => Observable
                .Return(true)
                .Concat(Observable.Return(false).Delay(TimeSpan.FromMilliseconds(ART_TOD_BUS_LOCK_INTERVAL)))))
            .DistinctUntilChanged()
            .Subscribe(v => DiscoveryActive = v)
            .DisposeWith(Disposables);

        DiscoveryActiveProperty.Changed.Subscribe(OnDiscoveryActiveChanged).DisposeWith(Disposables);

        // Turns changes to ReportedUids, whatever their source, into device handling; the returned
        // tasks are not awaited.
        ReportedUids.Connect().OnItemAdded((uid) => OnNewUidAdded(uid))
            .OnItemRemoved((uid) => OnUidRemoved(uid))
            .Subscribe()
            .DisposeWith(Disposables);

        // Keeps ReportedUids in step with the tree: after a device leaves, a later report of its
        // UID counts as new again.
        Universe.Devices.Connect()
            .OnItemRemoved((device) =>
            {
                if (device.RdmUid != null)
                    ReportedUids.Remove(device.RdmUid);
            })
            .Subscribe()
            .DisposeWith(Disposables);

        // A locked bus suppresses pinging until it is unlocked again.
        Universe.IsLockedProperty.Changed
            .Subscribe(OnBusLockChanged)
            .DisposeWith(Disposables);
    }

    protected void OnBusLockChanged(IProperty isLocked)
    {
        bool locked = (bool)isLocked.Value;
        Log.Highlight($"Universe {Port.UniAddress} locked state change to {locked}.");
        PingSuppressed = locked;
    }

    protected void OnDiscoveryActiveChanged(IProperty<bool> discoveryActive)
    {
        Log.Debug($"Discovery state on universe {Port.UniAddress} changed to {discoveryActive.Value}.");

        // RDM traffic is paused during discovery so requests do not compete with it on the bus.
        RDMSocket.IsRunning = !discoveryActive.Value;
    }

    /// <summary>
    /// Generates the next DMX sequence number (1-255)
    /// </summary>
    protected byte GenerateDmxSequenceNumber()
    {
        // Cycles through 1..255 and never yields 0: 1 gives 2, 254 gives 255, and 255 gives (255 %
        // 255) + 1 = 1.
        DmxSequenceNumber = (byte)((DmxSequenceNumber % 255) + 1);
        return DmxSequenceNumber;
    }
    
    public void SendDMX()
    {
        ArtDmx artDmx = new ArtDmx()
        {
            ChannelData = DmxChannelData,
            Universe = Port.UniAddress,
            SequenceNumber = GenerateDmxSequenceNumber()
        };

        RDMSocket.ArtNetInterface.Send(artDmx, Controller.IPEndPoint);
    }

    /// <summary>
    /// Clears ReportedUids before sending the flush, so every UID in the next TOD report counts as
    /// added.
    /// </summary>
    public void RequestFlush()
    {
        try
        {
            // Clear the cache to ensure we're starting fresh with this controller
            ReportedUids.Clear();

            ArtTodControl artTodControl = new()
            {
                Net = Port.UniverseAddressByteHigh,
                Command = ArtTodControl.MessageType.AtcFlush,
                Address = Port.UniverseAddressByteLow
            };

            Interface.Send(artTodControl, Controller.IPEndPoint);
        }
        catch (Exception ex)
        {
            Log.Exception(new($"Error while sending flush command for universe {Port.UniAddress}.", ex));
        }
    }
    

    /// <summary>
    /// Marks a device timed out once it has not been seen for longer than the PingTimeoutInterval
    /// setting, read in milliseconds, and clears the flag otherwise.
    /// </summary>
    private void CheckDeviceTimeout()
    {
        foreach (Device device in Universe.Devices)
        {
            IRDMDeviceLine line = device.GetComponent<IRDMDeviceLine>();
            TimeSpan diff = DateTime.Now - line.LastSeen;
            if (diff > TimeSpan.FromMilliseconds(RDMModule.Get().Settings.PingTimeoutInterval))
            {
                Log.Error($"Ping timeout for device {device.Name}.", device.RdmUid.ToString());
                device.IsTimedOut = true;
            }
            else
            {
                device.IsTimedOut = false;
            }
        }
    }

    /// <summary>
    /// Runs until the token is cancelled: wait while pings are suppressed, ping once, then pause
    /// two seconds.
    /// </summary>
    protected async Task UidPingLoop(RdmUid rdmUid, CancellationToken c = default)
    {
        RdmEndpoint rdmEndpoint = new(Controller.IPEndPoint, Port.PortId, Port.UniAddress, rdmUid);

        while (!c.IsCancellationRequested)
        {
            await PingSuppressedProperty.WaitUntil(false);
            await PingRdmEndpoint(rdmEndpoint, c);
            await Task.Delay(2000);
        }
    }

    protected async Task PingRdmEndpoint(RdmEndpoint rdmEndpoint, CancellationToken c = default)
    {
        // Reading the DMX start address serves only as a liveness probe; the response is not used.
        PDSection identifyGetRequest = global::RDM.PIDDefinition.Get(ParameterId.DMX_START_ADDRESS).CreateGetRequest();

        Device? device = FindDevice(rdmEndpoint.RdmUid);

        try
        {
             // Success means the device answered here, so it is moved to this universe and its
             // LastSeen refreshed.
             await RDMSocket.RDMRequest(rdmEndpoint, identifyGetRequest, 3000, 2, c);

            if (device != null)
            {
                device.ReparentTo(Universe);
                device.IsTimedOut = false;
                device.GetComponent<ArtNetDeviceLine>().LastSeen = DateTime.Now;
            }
        }
        catch (TaskCanceledException)
        {
            // Operation was cancelled, ignore
        }
        catch (Exception ex)
        {
            // No device for this uid -> do nothing
            if (device == null)
                return;
            
            // A device seen within the last six seconds is not marked timed out for one failed
            // ping.
            if (DateTime.Now - device.GetComponent<IRDMDeviceLine>().LastSeen < TimeSpan.FromSeconds(6))
                return;
            
            // Device still exists but port/universe changed (timeout can be ignored)
            if (device.FindParent<Universe>().Port.PortId != Port.PortId)
                return;

            Log.Exception(new($"Ping timeout for device {device.Name}.", ex), device.RdmUid.ToString());
            device.IsTimedOut = true;
        }
    }

    /// <summary>
    /// Searches every universe under every controller of every interface, not just this one, so a
    /// device that moved can be recognized; dummy devices are skipped, and the result is null when
    /// no RDMModel parent exists.
    /// </summary>
    protected Device FindDevice(RdmUid uid)
    {
        return RdmModel?.Interfaces.SelectMany(i => i.Controllers)
            .SelectMany(c => c.Universes)
            .SelectMany(u => u.Devices)
            .Where(d => !d.IsDummy)
            .FirstOrDefault(d => d.RdmUid.Equals(uid));
    }

    /// <summary>
    /// Lookup order matters: the shared cache first, then the whole model tree, and only then a new
    /// device, so one UID does not get a second device object.
    /// </summary>
    public async Task OnNewUidAdded(RdmUid uid, CancellationToken c = default)
    {
        // Validate uid
        if (!uid.IsValid || InConstruction.ContainsKey(uid))
        {
            return;
        }

        try
        {
            // Revive device if it is in the cache
            if (LostDevices.TryRemove(uid, out Device? cachedDevice))
            {
                Log.Write($"Device {cachedDevice.Name} revived from cache on port {Port.PortId}.", uid.ToString());
                cachedDevice.IsTimedOut = false;
                cachedDevice.ReparentTo(Universe);
                cachedDevice.ReceiveMessage(new SynchronizeProperties());
                return;
            }

            Device? device = FindDevice(uid);
            if (device != null)
            {
                Log.Write($"Device {device.Name} was moved to {Controller.Name}: Port {Port.PortId}.",
                    device.RdmUid.ToString());
                device.IsTimedOut = false;
                device.ReparentTo(Universe);
                return;
            }

            // Create new device if it was not in the cache
            Log.Write($"New device discovered on port {Port.PortId} (bind index {Port.BindIndex}).", uid.ToString());
            // Started without awaiting, so construction runs in the background; InConstruction
            // blocks duplicates meanwhile.
            CreateAndQueryDevice(uid, createFromArchetype: true, c).InvokeTask();
        }
        catch (Exception ex)
        {
            Log.Exception(new($"Error while discovering device on port {Port.PortId}.", ex), uid.ToString());
        }
    }

    /// <summary>
    /// A removed UID only marks its device timed out; it leaves the tree after
    /// DEVICE_TIMEOUT_BEFORE_CACHE if it has not come back by then.
    /// </summary>
    public async Task OnUidRemoved(RdmUid uid)
    {
        // Find the device with this UID
        Device? device = Universe.Devices.Where(d => d.RdmUid != null && d.RdmUid.Equals(uid)).FirstOrDefault();
        if (device == null)
            return;
        
        Log.Debug($"Device {device.Name} disconnected, marking as timed out.", device.RdmUid.ToString());
        
        // Mark as timed out instead of immediately removing
        device.IsTimedOut = true;
        
        // Start a timeout task to remove the device after a delay
        MoveDeviceToCacheAfterTimeout(device, uid);
    }
    
    /// <summary>
    /// Removes a device from the device tree after a timeout when it has disconnected.
    /// </summary>
    private async Task MoveDeviceToCacheAfterTimeout(Device device, RdmUid uid)
    {
        // A successful ping during the 90 seconds clears IsTimedOut, and the device then stays;
        // disposal cancels the wait.
        try
        {
            // Wait for the timeout period
            await Task.Delay(DEVICE_TIMEOUT_BEFORE_CACHE, DisposeCancellation.Token);
            
            // Check if device is still timed out and still in the universe
            if (!device.IsTimedOut || !Universe.Devices.Items.Contains(device))
                return;
            
            Log.Debug($"Moving device {device.Name} to disconnected cache after timeout.", uid.ToString());
            Universe.Devices.Remove(device);
            LostDevices.TryAdd(uid, device);
        }
        catch (OperationCanceledException)
        {
            // Task was cancelled because the universe is being disposed
        }
    }

    public async Task ReceiveArtTodData(ArtTodData tod, CancellationToken c = default)
    {
        // DevicesReported takes the count from this report alone, even if UIDs are repeated or
        // already known.
        Universe.DevicesReported = (uint)tod.Uids.Count;
        if (tod.Uids.Any(uid => !ReportedUids.Lookup(uid.ToLong()).HasValue))
        {
            NewUidsReceived.OnNext(tod);
        }

        // Whatever Synchronize adds to or removes from ReportedUids reaches OnNewUidAdded and
        // OnUidRemoved through the subscription in Initialize.
        ReportedUids.Synchronize(tod.Uids);
    }

    internal async Task<Device> CreateAndQueryDevice(RdmUid uid, bool createFromArchetype,
        CancellationToken c = default)
    {
        // Registered before the first await, so a second report of the same UID is turned away by
        // OnNewUidAdded.
        InConstruction.TryAdd(uid, null);
        Device? device;
        if (createFromArchetype)
        {
            try
            {
                device = await CreateFromArchetype(uid, c);
            }
            catch (Exception ex)
            {
                // Any failure of the archetype path, including a missing archetype, falls back to
                // building the device through full discovery.
                Log.Exception(new("Error during archetype discovery. Falling back to full discovery.", ex),
                    uid.ToString());
                device = await CreateFromFullDiscovery(uid, c);
            }
        }
        else
        {
            device = await CreateFromFullDiscovery(uid, c);
        }

        InConstruction.TryRemove(uid, out _);

        return device;
    }

    /// <summary>
    /// Builds a bare device named after its UID and adds it to the universe before its components
    /// exist; the InitialDiscovery message then asks the device to query its own data.
    /// </summary>
    internal async Task<Device> CreateFromFullDiscovery(RdmUid uid, CancellationToken c = default)
    {
        Log.Debug($"Creating device from full discovery.", uid.ToString());
        Device device = CObject.Create<Device>();
        device.Name = uid.ToString();
        device.RdmUid = uid;
        
        Universe.Devices.Add(device);
        
        device.GetOrCreateComponent<ArtNetDeviceLine>();
        device.GetOrCreateComponent<RDMDevice>();
        
        device.Initialize();
        
        device.ReceiveMessage(new InitialDiscovery());
        
        return device;
    }

    internal async Task<Device> CreateFromArchetype(RdmUid uid, CancellationToken c = default)
    {
        Log.Debug($"Creating device from archetype.", uid.ToString());

        Device device;
        // For this one manufacturer ID no RDM request is sent; the archetype is the first whose
        // stored UID has the same manufacturer and device type.
        if (uid.ManufacturerId == RdmUid.VelvoVan)
        {
            Log.Highlight("VelvoVan Fixture. Skipping device model description request.");
            device = await Task.Run(() => CObject.CreateFromArchetype<Device>(d =>
            {
                RdmUid otherUid = d.GetProperty<RdmUid>(nameof(Device.RdmUid)).Value;
                return otherUid.ManufacturerId == uid.ManufacturerId && otherUid.DeviceTypeId == uid.DeviceTypeId;
            }));
        }
        else
        {
            Log.Highlight("Generic fixture. Querying device model description.");
            PDSection identifyGetRequest = global::RDM.PIDDefinition.Get(ParameterId.DEVICE_MODEL_DESCRIPTION).CreateGetRequest();

            PDSection response = await RDMSocket.RDMRequest(
                new RdmEndpoint(Controller.IPEndPoint, Port.PortId, Port.UniAddress, uid), identifyGetRequest, c);

            // The model description string from the device is used as the archetype key.
            string model_id = (string)response["DeviceModelDescription"];
            device = await Task.Run(() => CObject.CreateFromArchetype<Device>(model_id));
        }

        // A null here throws, which makes CreateAndQueryDevice retry with full discovery.
        if (device == null)
            throw new Exception("Archetype could not be found.");
        
        // The archetype's stored UID is replaced by the UID that was actually reported.
        device.RdmUid = uid;
        
        device.GetOrCreateComponent<ArtNetDeviceLine>();
        device.GetOrCreateComponent<RDMDevice>();
        
        Universe.Devices.Add(device);
        device.Initialize();
        device.ReceiveMessage(new SynchronizeProperties());
        
        return device;
    }

    public override void Dispose()
    {
        base.Dispose();
        // Cancelling ends any MoveDeviceToCacheAfterTimeout delays still pending, so no device is
        // cached after disposal.
        DisposeCancellation.Cancel();
    }
}
