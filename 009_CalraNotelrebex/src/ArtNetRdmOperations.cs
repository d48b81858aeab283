#nullable enable
using System.Net;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;

namespace CalraNo.telrebex;

#region Personality description

/// <summary>
/// A personality of an RDM device, as reported by DMX_PERSONALITY_DESCRIPTION.
/// </summary>
public sealed class RdmPersonalityDescription
{
	public byte Personality { get; init; }

	public ushort SlotCount { get; init; }

	public string Description { get; init; } = string.Empty;

	public override string ToString() => Description;
}

#endregion

#region Device discovery

/// <summary>
/// Discovers RDM devices by sending ArtTodRequest packets for the output ports of every known node,
/// then registering the UIDs reported in the matching ArtTodData packets.
/// </summary>
public sealed class ArtNetDeviceDiscoveryOperation(
	TimeSpan? requestInterval = null,
	byte requestCommand = 0) : ArtNetOperation
{
	private const string LogSource = "DeviceDiscovery";

	/// <summary>
	/// Minimum gap between ArtTodRequests for the same node port; defaults to 4 seconds.
	/// </summary>
	private readonly TimeSpan _requestInterval = requestInterval ?? TimeSpan.FromSeconds(4);
	private readonly byte _requestCommand = requestCommand;
	/// <summary>
	/// One entry for each node port that has ever been requested, keyed by node key and combined
	/// port address.
	/// </summary>
	private readonly Dictionary<string, DateTimeOffset> _lastRequestAtByPort = [];

	public override async ValueTask TickAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
	{
		DateTimeOffset now = DateTimeOffset.UtcNow;

		foreach (ArtNetNode node in runtime.Nodes)
		{
			foreach (ArtNetPortAddress portAddress in node.OutputPortAddresses)
			{
				// A busy port is skipped without touching its timestamp, so it can be requested on
				// the first free tick once the interval allows.
				if (runtime.PortActivity.IsBusy(node.NodeIP, portAddress))
					continue;

				string requestKey = $"{node.Key}:{portAddress.Combined}";
				if (_lastRequestAtByPort.TryGetValue(requestKey, out DateTimeOffset lastRequestAt) && now - lastRequestAt < _requestInterval)
					continue;

				// Recorded before sending, so a failed or cancelled enqueue still waits a full
				// interval before retrying.
				_lastRequestAtByPort[requestKey] = now;

				// Unicast to the node only when the interface is pinned; otherwise the request is
				// broadcast.
				IPAddress target = runtime.IsInterfacePinned ? node.NodeIP : runtime.BroadcastAddress;
				await runtime.EnqueueSendAsync(
					target,
					new ArtTodRequestPacket
					{
						Net = portAddress.Net,
						Command = _requestCommand,
						AddCount = 1,
						Addresses = [portAddress.SubUni]
					},
					cancellationToken).ConfigureAwait(false);

				if (ArtNetLog.IsPacketTraceEnabled)
					ArtNetLog.Debug(LogSource, $"Queued ArtTodRequest to {target} for port {portAddress.Net}:{portAddress.SubUni} (node {node.NodeIP}).");
			}
		}
	}

	/// <summary>
	/// Only ArtTodData packets are handled; every other packet completes immediately.
	/// </summary>
	public override ValueTask HandlePacketAsync(
		ArtNetRuntime runtime,
		ArtNetPacket packet,
		IPEndPoint remoteEndPoint,
		CancellationToken cancellationToken)
	{
		if (packet is not ArtTodDataPacket todDataPacket)
			return ValueTask.CompletedTask;

		ArtNetPortAddress portAddress = new(todDataPacket.Net, todDataPacket.Address);

		if (ArtNetLog.IsEnabled && ArtNetLog.IsPacketTraceEnabled)
			ArtNetLog.Debug(LogSource, $"ArtTodData from {remoteEndPoint.Address} for port {portAddress.Net}:{portAddress.SubUni} contains {todDataPacket.Uids.Count()} UID(s).");

		foreach (byte[] uid in todDataPacket.Uids)
		{
			// One device is registered per reported UID, with LastSeen set to the receipt time in
			// UTC.
			RdmUid rdmUid = RdmUid.Parse(uid);
			ArtNetRdmDevice device = new()
			{
				Uid = rdmUid,
				NodeIP = remoteEndPoint.Address,
				PortAddress = portAddress,
				Port = todDataPacket.Port,
				BindIndex = todDataPacket.BindIndex,
				LastSeen = DateTimeOffset.UtcNow
			};

			runtime.RegisterDevice(device);
		}

		return ValueTask.CompletedTask;
	}
}

#endregion
