using ArtNet.Packets;
using Core;
using Core.Misc.DynamicData;
using Core.Net.UDP;
using Core.Serializer;
using DeviceModel.Model;
using Metalama.Patterns.Memoization;
using Microsoft.VisualBasic;
using RDM;
using Core.Ext;
using Tasks = Core.Ext.TaskExt;

using System.Net.NetworkInformation;
using System.Numerics;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using UDPResult = Core.Net.UDP.UDPParser.Result;
using System.Collections.Concurrent;

namespace ArtNet;

/// <summary>
/// Builds a controller's ports and universes once from its ArtPollReply packets, then regularly
/// polls each universe for its device list until disposed.
/// </summary>
public class ArtNetController : CComponent, ArtNetComponent, IDisposable
{
    public enum StyleCode
    {
        StNode,//< 0 Node (normal case, that is single universe output or input device)
        StController,//< 1 Advanced controller
        StMedia,//< 2 Advanced media server
        StRoute,//< 3 Advanced protocol route
        StBackup,//< 4 Backup device
        StConfig, //< 5 Config or visualization tool
        StVisual//< 6 Visualiser

    }

    public IEnumerable<Port> Ports => Controller.Universes.Select(u => u.Port);

    // We will collect ArtPollReply's from nodes.
    // Nodes with multiple universes will publish multiple ArtPollReply's but with different BindIndexes.
    public DateTime LastSeen = DateTime.Now;
    protected readonly object InitLock = new();
    protected bool IsInitialized = false;
    protected CancellationTokenSource DisposeCancellation = new();

    [Memoize]
    protected ArtNetInterface Interface => this.FindComponentInParents<ArtNetInterface>();
    protected Controller Controller => Base<Controller>();

    /// <summary>
    /// Build the whole JSON thing from available ArtPollReply packages.
    /// This will use all available info from that packages to build universes and ports. 
    /// </summary>
    /// <param name="g"></param>
    public void BuildFromPollReplies(IGrouping<PhysicalAddress, ArtPollReply> g)
    {
        // Quick check without the lock; the check inside the lock decides, so only one caller
        // builds.
        if (IsInitialized)
            return;

        lock (InitLock)
        {
            // A second caller that waited on the lock returns here once the first has finished
            // building.
            if (IsInitialized)
                return;
            else
            {
                // Filter only the last replies by BindIndex (essentialy like removing duplicates)
                var collatedReplies = g.OrderBy(big => big.BindIndex)
                                        .DistinctBy(big => big.BindIndex);

                // Controller Info like manufacturer etc..
                ExtractInfoFromMainReply(collatedReplies.First());

                // Port ids run on across all bind index groups, so with two replies of 4 ports
                // each the ids are 1 to 8.
                ushort portCounter = 1;
                // Counts every port reported, including ports skipped as duplicates, so the debug
                // line can show more ports than universes.
                ushort pc = 0;
                foreach (ArtPollReply reply in collatedReplies)
                {
                    pc += reply.NumPorts;
                    // For each entry in the list create Ports.
                    for (int i = 0; i < reply.NumPorts; i++)
                    {
                        // PortInfo combined from reply and port index.
                        var uniAddress = (ushort)(reply.NetSwitch << 8 | reply.SubSwitch << 4 | reply.SwOut[i]);
                        // The universe address is net in the high byte, sub-net in bits 4-7 and
                        // the port's switch in the low nibble, e.g. net 1, sub 2, switch 3 gives
                        // 0x0123 = 291.
                        var status = (OutputStatus)reply.GoodOutputB[i];

                        Port portInfo = new Port()
                        {
                            Name = $"Port {portCounter}",
                            PortId = portCounter++,
                            BindIndex = reply.BindIndex,
                            PortType = (PortType)(int)reply.PortTypes[i],
                            RdmEnabled = !status.HasFlag(OutputStatus.RdmDisabled),
                            BackgroundDiscovery = !status.HasFlag(OutputStatus.BackgroundDiscoveryDisabled),
                            ContinuousOutput = status.HasFlag(OutputStatus.ContinuousOutputStyle),
                            UniAddress = uniAddress
                        };

                        // If not already in list.
                        if (Controller.Universes.FirstOrDefault(u => u.Port.Equals(portInfo)) == null)
                        {
                            // Create universe from port.
                            Universe newUni = CObject.Create<Universe>(portInfo);
                            // The universe must be in the controller before its ArtNetUniverse
                            // component is initialised.
                            Controller.Universes.Add(newUni);
                            newUni.AddComponent<ArtNetUniverse>().Initialize();
                        }
                        else
                        {
                            // A duplicate port is logged and skipped; building carries on with the
                            // next port.
                            Log.Write($"Port with universe address {portInfo.UniAddress} already exists in controller {Controller.Name}");
                            continue;
                        }
                    }
                }

                Log.Debug($"Detected {collatedReplies.Count()} bind index groups with {pc} ports. Universe count {Controller.Universes.Count}. ");

                // Set only after every universe exists, so the check outside the lock never sees a
                // half-built controller.
                IsInitialized = true;

                // Flush and ToD polling start only after all universes exist, so each first
                // request covers every port.
                RequestFlush();

                // Start tod task
                _ = TodPollTask(DisposeCancellation.Token).InvokeTask();
            }
        }
    }

    // Extract info about controller itself from main reply.
    protected void ExtractInfoFromMainReply(ArtPollReply mainReply)
    {
        // Replies are sorted by BindIndex, so this data comes from the lowest bind index.
        Controller.IPEndPoint = new(mainReply.Address, ArtNetInterface.ArtNetPort);
        Controller.Mac = mainReply.Mac;
        Controller.IPAddress = mainReply.Address;
        Controller.Name = $"{mainReply.LongName} ({mainReply.Address})";
        Controller.ManufacturerLabel = RDM.Manufacturers.Get(mainReply.EstaManufacturerId);
        Controller.LongName = mainReply.LongName;
        Controller.ShortName = mainReply.ShortName;
        Controller.SoftwareVersion = new Version(mainReply.VersionMajor, mainReply.VersionMinor);
        Controller.Ports = mainReply.NumPorts;
        Controller.DiscoveryDisableSupported = ((Capabilities)mainReply.Status3).HasFlag(Capabilities.BGDiscoveryDisableSupported);
    }

    /// <summary>
    /// Task which reguraly starts tod update by periodicaly sending ArtTodRequest.
    /// </summary>
    /// <returns></returns>
    protected async Task TodPollTask(CancellationToken c = default)
    {
        while (true)
        {
            // The first request goes out straight away; after that one goes out every
            // ArtTodInterval milliseconds.
            SendTodRequest();

            // Checked after sending, so one request may still go out after Dispose; the delay also
            // throws on cancel.
            c.ThrowIfCancellationRequested();
            // The interval is read again each round, so a changed setting applies from the next
            // wait.
            await Task.Delay((int)CModules.Get<ArtNetModule>().Settings.ArtTodInterval, c);
        }
    }

    // Reactive to IP packet filtering off ArtTodData packets.
    protected async Task<ArtTodData> ReceiveTodData(Port port, uint timeOut = 1000)
    {
        // Completes with the first matching ArtTodData, or faults with a TimeoutException after
        // timeOut milliseconds.
        var task = Interface.PacketStream.Select(p => p.Packet as ArtTodData).Where(p => p != null && p.UniAddress == port.UniAddress)
                            .Timeout(TimeSpan.FromMilliseconds(timeOut)).FirstAsync().ToTask();
        return await task;
    }

    #region PUBLIC
    // Send ArtDmx packets to each universe.
    public void SendAllDmx()
    {
        foreach (var port in Ports)
            port.Universe.GetComponent<ArtNetUniverse>().SendDMX();
    }

    public void RequestFlush()
    {
        foreach (var port in Ports)
            port.Universe.GetComponent<ArtNetUniverse>().RequestFlush();
    }

    // This will send ArtTodRequest for every net address.
    public void SendTodRequest()
    {
        // Group by bind index
        foreach (var portGroup in Ports.GroupBy(p => p.BindIndex))
        {
            // Get IDLE ports
            var ports = portGroup.Where(p => !HasActiveUpdateTask(p.Universe)).Select(p => p.UniverseAddressByteLow).ToList();
            // Make packet
            if (ports.Count != 0)
            {
                // Every port in one bind index group is taken to share the high address byte, so
                // the first port's value is used for all.
                var net = portGroup.First().UniverseAddressByteHigh;
                var artTodRequest = new ArtTodRequest()
                {
                    Net = net,
                    Addresses = ports
                };
                // Universes whose devices are still running an UpdateTask are left out; if all are
                // busy, no request is sent for that group.
                Interface.Send(artTodRequest, Controller.IPEndPoint);
            }
        }
    }

    private bool HasActiveUpdateTask(Universe? universe)
    {
        if (universe is null)
            return false;

        // A universe counts as busy if any of its devices has a running UpdateTask.
        return universe.Devices.Any(d => d.ActiveTask is UpdateTask task && task.IsRunning);
    }

    public async Task ReceiveArtTodData(ArtTodData tod, CancellationToken c = default)
    {
        var controller = Base<Controller>();

        LogItem discoveredEntry = new(LogType.Debug, $"{Controller.Name} Universe: {tod.UniAddress} reported {tod.MessageType} with {tod.Uids.Count} uids.");
        discoveredEntry.AddRange(tod.Uids.Select(u => new LogItem(LogType.Debug, $"{u}")));
        Log.Write(discoveredEntry);

        // Find port with same universe address.
        var port = Ports.Where(x => x.BindIndex != 0 ? x.BindIndex == tod.BindIndex && x.UniAddress == tod.UniAddress : x.UniAddress == tod.UniAddress).FirstOrDefault();
        // A reply for an unknown port throws, so the caller has to handle unmatched ToD data.
        if (port == null)
            throw new Exception($"ArtNetController {Name}::ReceiveArtTod: Could not find port with bind index {tod.BindIndex} and uni address {tod.UniAddress}.");

        var uni = port!.Universe;

        await uni.GetComponent<ArtNetUniverse>().ReceiveArtTodData(tod, c);
    }

    #endregion

    #region DISPOSAL
    public void Dispose()
    {
        // Stops the ToD loop; the source is not disposed here.
        DisposeCancellation.Cancel();
    }
    #endregion
}
