/*
 * Runs a single RDM discovery pass in two phases. The first tick queues one ArtPoll broadcast.
 * Each poll reply registers its node; for every output port not yet requested, it sends a flush
 * and schedules a ToD request FlushDelay later. Later ticks send the requests that have fallen
 * due, in queue order. ArtTodData replies then register one device per UID. Reply handling and
 * ticks share the pending queue, and the requested-port set keeps each node and port pair to a
 * single flush and request.
 */
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;
using System.Collections.Concurrent;
using System.Net;

namespace CalraNo.telrebex;

/// <summary>
/// Performs one single RDM discovery across the network: broadcasts one ArtPoll, triggers an
/// ArtTodRequest for every output port the nodes report and collects the discovered RDM devices
/// from the following ArtTodData packets. Continuous polling is handled by
/// <see cref="ArtNetNodeDiscoveryOperation"/>.
/// </summary>
public sealed class ArtNetOneShotDiscoveryOperation : ArtNetOperation
{
    /// <summary>
    /// The high bit of a PortTypes byte marks an output port; for example, 0xC0 passes the test and
    /// 0x40 does not.
    /// </summary>
    private const byte ArtNetOutputFlag = 0b1000_0000;
    /// <summary>
    /// Set before the await, so the ArtPoll is queued at most once per instance, even if queuing it
    /// throws.
    /// </summary>
    private bool _pollSent;
    /// <summary>
    /// Every entry is due at its enqueue time plus the same FlushDelay, so due times rise in queue
    /// order and a tick can stop at the first entry that is not yet due.
    /// </summary>
    private readonly ConcurrentQueue<PendingTodRequest> _pendingTodRequests = new();
    /// <summary>
    /// Keys are "&lt;nodeIP&gt;:&lt;combined port address&gt;"; the set is only touched under its
    /// own lock.
    /// </summary>
    private readonly HashSet<string> _requestedPorts = [];

    public ArtNetOneShotDiscoveryOperation(TimeSpan? flushDelay = null, byte talkToMe = 0, byte priority = 0)
    {
        // The default 500 ms gives the node time to rebuild its table after the flush before the
        // ToD request is sent.
        FlushDelay = flushDelay ?? TimeSpan.FromMilliseconds(500);
        TalkToMe = talkToMe;
        Priority = priority;
    }

    public TimeSpan FlushDelay { get; }

    public byte TalkToMe { get; }

    public byte Priority { get; }

    public override async ValueTask TickAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
    {
        if (!_pollSent)
        {
            _pollSent = true;

            await runtime.EnqueueBroadcastAsync(new ArtPollPacket
            {
                TalkToMe = TalkToMe,
                Priority = Priority
            }, cancellationToken).ConfigureAwait(false);
        }

        var now = DateTimeOffset.UtcNow;

        // Stops at the first entry still in the future; entries behind it are due no earlier.
        while (_pendingTodRequests.TryPeek(out var pending) && pending.DueAt <= now)
        {
            _pendingTodRequests.TryDequeue(out _);

            // Asks the node for the ToD of exactly one universe, hence AddCount 1 and a
            // one-element address list.
            await runtime.EnqueueSendAsync(pending.NodeIP, new ArtTodRequestPacket
            {
                Net = pending.PortAddress.Net,
                Command = ArtTodRequestPacket.CommandNone,
                AddCount = 0x01,
                Addresses = [pending.PortAddress.SubUni]
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    public override async ValueTask HandlePacketAsync(ArtNetRuntime runtime, ArtNetPacket packet,
        IPEndPoint remoteEndPoint, CancellationToken cancellationToken)
    {
        switch (packet)
        {
            case ArtPollReplyPacket pollReply:
                await HandlePollReplyAsync(runtime, pollReply, cancellationToken).ConfigureAwait(false);
                break;
            case ArtTodDataPacket todData:
                HandleTodData(runtime, todData, remoteEndPoint);
                break;
        }
    }

    private async ValueTask HandlePollReplyAsync(ArtNetRuntime runtime, ArtPollReplyPacket pollReply,
        CancellationToken cancellationToken)
    {
        var portAddresses = GetOutputPortAddresses(pollReply);

        runtime.RegisterNode(new ArtNetNode
        {
            NodeIP = pollReply.NodeIP,
            BindIP = pollReply.BindIP,
            BindIndex = pollReply.BindIndex,
            Port = pollReply.Port,
            FirmwareVersion = pollReply.FirmwareVersion,
            NetSwitch = pollReply.NetSwitch,
            SubSwitch = pollReply.SubSwitch,
            OemCode = pollReply.OemCode,
            ManufacturerCode = pollReply.ManufacturerCode,
            ShortName = pollReply.ShortName,
            LongName = pollReply.LongName,
            PortCount = pollReply.PortCount,
            PortTypes = pollReply.PortTypes,
            MacAddress = pollReply.MacAddress,
            OutputPortAddresses = portAddresses,
            LastSeen = DateTimeOffset.UtcNow
        });

        foreach (var portAddress in portAddresses)
        {
            // There is no bind index in the key, so repeated replies, or several bind indexes
            // reporting the same port address, are flushed and requested only once.
            var requestKey = $"{pollReply.NodeIP}:{portAddress.Combined}";

            lock (_requestedPorts)
            {
                if (!_requestedPorts.Add(requestKey))
                {
                    continue;
                }
            }

            await runtime.EnqueueSendAsync(pollReply.NodeIP, new ArtTodControlPacket
            {
                Net = portAddress.Net,
                Command = ArtTodControlPacket.CommandFlush,
                Address = portAddress.SubUni
            }, cancellationToken).ConfigureAwait(false);

            // The request is queued only after the flush has been handed to the runtime, and
            // TickAsync sends it once DueAt has passed.
            _pendingTodRequests.Enqueue(new PendingTodRequest(
                NodeIP: pollReply.NodeIP,
                PortAddress: portAddress,
                DueAt: DateTimeOffset.UtcNow + FlushDelay));
        }
    }

    private static void HandleTodData(ArtNetRuntime runtime, ArtTodDataPacket todData, IPEndPoint remoteEndPoint)
    {
        // The device's NodeIP comes from the sender's endpoint, not from a NodeIP field in the
        // packet.
        var portAddress = new ArtNetPortAddress(todData.Net, todData.Address);

        foreach (var uid in todData.Uids)
        {
            runtime.RegisterDevice(new ArtNetRdmDevice
            {
                Uid = RdmUid.Parse(uid),
                NodeIP = remoteEndPoint.Address,
                PortAddress = portAddress,
                Port = todData.Port,
                BindIndex = todData.BindIndex,
                LastSeen = DateTimeOffset.UtcNow
            });
        }
    }

    /// <summary>
    /// See <see cref="ArtNetNodeDiscoveryOperation.GetOutputPorts(ArtPollReplyPacket)"/>.
    /// </summary>
    private static ArtNetPortAddress[] GetOutputPortAddresses(ArtPollReplyPacket pollReply)
    {
        // Clamps the count to both array lengths so the indexing below stays in range; PortCount 4
        // with two PortTypes entries gives 2.
        var portCount = Math.Min(pollReply.PortCount,
            (ushort)Math.Min(pollReply.PortTypes.Length, pollReply.OutputUniverses.Length));

        if (portCount == 0)
        {
            return [];
        }

        var addresses = new List<ArtNetPortAddress>(portCount);

        for (var i = 0; i < portCount; i++)
        {
            if ((pollReply.PortTypes[i] & ArtNetOutputFlag) == 0)
            {
                continue; // input port, no RDM discovery is triggered on input ports
            }

            // Each output port's address combines the node-wide NetSwitch with that port's own
            // universe byte.
            addresses.Add(new ArtNetPortAddress(pollReply.NetSwitch, pollReply.OutputUniverses[i]));
        }

        return addresses.ToArray();
    }

    private readonly record struct PendingTodRequest(
        IPAddress NodeIP,
        ArtNetPortAddress PortAddress,
        DateTimeOffset DueAt);
}
