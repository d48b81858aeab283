using CalraNo.telrebex.ArtNet;
using System.Net;

namespace CalraNo.telrebex;

/// <summary>
/// Continuously broadcasts ArtPoll at a given interval, registers nodes from ArtPollReply packets,
/// and flushes the RDM discovery table of every output port once so the node builds up to date
/// information about its RDM devices. No RDM device discovery is triggered automatically — use
/// <see cref="ArtNetOneShotDiscoveryOperation"/> for that.
/// </summary>
public sealed class ArtNetNodeDiscoveryOperation : ArtNetOperation
{
    private const string LogSource = "NodeDiscovery";
    private const byte ArtNetOutputFlag = 0b1000_0000;
    private readonly HashSet<string> _flushedPorts = [];
    private DateTimeOffset _lastPollAt = DateTimeOffset.MinValue;

    public ArtNetNodeDiscoveryOperation(TimeSpan? pollInterval = null, byte talkToMe = 0, byte priority = 0)
    {
        PollInterval = pollInterval ?? TimeSpan.FromSeconds(3);
        TalkToMe = talkToMe;
        Priority = priority;
    }

    public TimeSpan PollInterval { get; }

    public byte TalkToMe { get; }

    public byte Priority { get; }

    public override async ValueTask TickAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
    {
        // Ticks can arrive more often than PollInterval, so this rate-limits the ArtPoll
        // broadcast; MinValue makes the first tick always poll.
        if (DateTimeOffset.UtcNow - _lastPollAt < PollInterval)
        {
            return;
        }

        // Stamped before the await so a slow enqueue doesn't make the next tick poll again.
        _lastPollAt = DateTimeOffset.UtcNow;

        await runtime.EnqueueBroadcastAsync(new ArtPollPacket
        {
            TalkToMe = TalkToMe,
            Priority = Priority
        }, cancellationToken).ConfigureAwait(false);
    }

    public override async ValueTask HandlePacketAsync(ArtNetRuntime runtime, ArtNetPacket packet,
        IPEndPoint remoteEndPoint, CancellationToken cancellationToken)
    {
        if (packet is not ArtPollReplyPacket pollReply)
        {
            return;
        }

        var outputPorts = GetOutputPorts(pollReply);
        // Several output ports can share one Net:SubUni, and Distinct keeps one flush per address
        // rather than one per port.
        var portAddresses = outputPorts.Select(port => port.Address).Distinct().ToArray();

        if (ArtNetLog.IsEnabled)
        {
            if (ArtNetLog.IsPacketTraceEnabled)
            {
                ArtNetLog.Debug(LogSource,
                    $"ArtPollReply from {remoteEndPoint.Address} (NodeIP={pollReply.NodeIP}, '{pollReply.ShortName}'): " +
                    $"PortCount={pollReply.PortCount}, output ports=" +
                    $"[{string.Join(", ", portAddresses.Select(p => $"{p.Net}:{p.SubUni}"))}].");
            }

            if (portAddresses.Length == 0)
            {
                ArtNetLog.Warning(LogSource,
                    $"Node {pollReply.NodeIP} reports no output ports, no RDM device discovery will be triggered.");
            }

            // A mismatch is only logged; the node is still registered under the reported NodeIP.
            if (!pollReply.NodeIP.Equals(remoteEndPoint.Address))
            {
                ArtNetLog.Warning(LogSource,
                    $"Node reports NodeIP {pollReply.NodeIP} but the packet originated from {remoteEndPoint.Address}. " +
                    $"Unicast requests are sent to NodeIP.");
            }
        }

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
            OutputPorts = outputPorts,
            OutputPortAddresses = portAddresses,
            LastSeen = DateTimeOffset.UtcNow
        });

        // Flush the node's RDM discovery table once per discovered output port so the node
        // rediscovers all RDM devices behind that port.
        foreach (var portAddress in portAddresses)
        {
            // Keyed by node IP and port address, so each address on a node is flushed at most once
            // for the lifetime of this operation, however many replies arrive.
            var portKey = $"{pollReply.NodeIP}:{portAddress.Net}:{portAddress.SubUni}";

            // Replies may be handled concurrently, so the add-and-check must be atomic.
            lock (_flushedPorts)
            {
                if (!_flushedPorts.Add(portKey))
                {
                    continue;
                }
            }

            // An unpinned interface may not reach NodeIP by unicast, so the flush is broadcast
            // instead.
            var target = runtime.IsInterfacePinned ? pollReply.NodeIP : runtime.BroadcastAddress;

            await runtime.EnqueueSendAsync(target, new ArtTodControlPacket
            {
                Net = portAddress.Net,
                Command = ArtTodControlPacket.CommandFlush,
                Address = portAddress.SubUni
            }, cancellationToken).ConfigureAwait(false);

            if (ArtNetLog.IsPacketTraceEnabled)
            {
                ArtNetLog.Debug(LogSource,
                    $"Queued ArtTodControl (flush) to {target} for port {portAddress.Net}:{portAddress.SubUni} " +
                    $"(node {pollReply.NodeIP}).");
            }
        }
    }

    /// <summary>
    /// Determines which ports are output ports, using the output flag in PortTypes, and combines
    /// their SwOut values with the NetSwitch to port addresses. RDM discovery is only triggered
    /// on output ports.
    /// </summary>
    private static ArtNetOutputPort[] GetOutputPorts(ArtPollReplyPacket pollReply)
    {
        // Bounded by PortCount and both array lengths, so a short or inconsistent reply cannot
        // index past either array. With PortCount 4, PortTypes of length 4 and OutputUniverses of
        // length 2, only 2 ports are read.
        var portCount = Math.Min(pollReply.PortCount,
            (ushort)Math.Min(pollReply.PortTypes.Length, pollReply.OutputUniverses.Length));

        if (portCount == 0)
        {
            return [];
        }

        var ports = new List<ArtNetOutputPort>(portCount);

        for (var i = 0; i < portCount; i++)
        {
            // Bit 7 of a PortTypes entry marks a port that can output; other bits are ignored.
            if ((pollReply.PortTypes[i] & ArtNetOutputFlag) == 0)
            {
                continue; // input port, no RDM discovery is triggered on input ports
            }

            // The port address combines the node-wide NetSwitch with the per-port SwOut value.
            ports.Add(new ArtNetOutputPort(
                PortIndex: i,
                Address: new ArtNetPortAddress(pollReply.NetSwitch, pollReply.OutputUniverses[i])));
        }

        return ports.ToArray();
    }
}
