/*
 * Carries RDM over Art-Net: a discovery operation polls the output ports of each known node with
 * ArtTodRequest, and turns each UID in a returned ArtTodData into a registered device. Extension
 * methods turn raw RDM GET and SET calls into typed values. The runtime drives discovery through
 * TickAsync for sending and HandlePacketAsync for received packets. Discovery's only state is a
 * per-port map of request times, which lasts as long as the operation. Every typed read goes
 * through ArtNetRdmOperation.GetAsync and decodes ParameterData only on an ACK; every write builds
 * its parameter bytes and hands back the raw response.
 */
#nullable enable
using System.Buffers.Binary;
using System.Net;
using System.Text;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;

namespace CalraNo.telrebex;

#region Personality description

/// <summary>
/// A personality of an RDM device, as reported by DMX_PERSONALITY_DESCRIPTION.
/// </summary>
public sealed class RdmPersonalityDescription
{
	/// <summary>
	/// The number that was asked for, echoed as the first byte of the reply.
	/// </summary>
	public byte Personality { get; init; }

	/// <summary>
	/// Read big-endian from reply bytes 1 and 2, e.g. 0x00 0x10 gives 16.
	/// </summary>
	public ushort SlotCount { get; init; }

	/// <summary>
	/// Stays empty when the reply is exactly three bytes long.
	/// </summary>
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
	/// A null argument gives 4 seconds; this is the least gap between two requests for the same
	/// node and port.
	/// </summary>
	private readonly TimeSpan _requestInterval = requestInterval ?? TimeSpan.FromSeconds(4);
	/// <summary>
	/// Copied into the Command field of every request sent.
	/// </summary>
	private readonly byte _requestCommand = requestCommand;
	/// <summary>
	/// Keyed by node key plus combined port address; entries are only added or overwritten, never
	/// removed.
	/// </summary>
	private readonly Dictionary<string, DateTimeOffset> _lastRequestAtByPort = [];

	public override async ValueTask TickAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
	{
		// One timestamp per tick, so every port queued in the same tick gets the same time.
		DateTimeOffset now = DateTimeOffset.UtcNow;

		foreach (ArtNetNode node in runtime.Nodes)
		{
			foreach (ArtNetPortAddress portAddress in node.OutputPortAddresses)
			{
				// A busy port is skipped before it is stamped, so it is tried again on the next
				// tick instead of after a full interval.
				if (runtime.PortActivity.IsBusy(node.NodeIP, portAddress))
					continue;

				string requestKey = $"{node.Key}:{portAddress.Combined}";
				// With a 4 s interval and a last request at 10.0 s, a tick at 12.5 s skips (2.5 <
				// 4); a tick at 14.0 s sends.
				if (_lastRequestAtByPort.TryGetValue(requestKey, out DateTimeOffset lastRequestAt) && now - lastRequestAt < _requestInterval)
					continue;

				// Stamped before the await, so a send that throws or is cancelled still holds the
				// port back for a full interval.
				_lastRequestAtByPort[requestKey] = now;

				// The request is sent unicast to the node only when the runtime is pinned to an
				// interface; otherwise it is broadcast.
				IPAddress target = runtime.IsInterfacePinned ? node.NodeIP : runtime.BroadcastAddress;
				// Each request names a single address: Net in its own field, and the port's
				// Sub-Uni byte as the only entry of Addresses.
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

	public override ValueTask HandlePacketAsync(
		ArtNetRuntime runtime,
		ArtNetPacket packet,
		IPEndPoint remoteEndPoint,
		CancellationToken cancellationToken)
	{
		// Every other packet type is ignored, and a TodData is accepted whether or not this
		// operation asked for it.
		if (packet is not ArtTodDataPacket todDataPacket)
			return ValueTask.CompletedTask;

		// The port comes from the reply's Net and Address, not from the key used when requesting.
		ArtNetPortAddress portAddress = new(todDataPacket.Net, todDataPacket.Address);

		if (ArtNetLog.IsEnabled && ArtNetLog.IsPacketTraceEnabled)
			ArtNetLog.Debug(LogSource, $"ArtTodData from {remoteEndPoint.Address} for port {portAddress.Net}:{portAddress.SubUni} contains {todDataPacket.Uids.Count()} UID(s).");

		foreach (byte[] uid in todDataPacket.Uids)
		{
			RdmUid rdmUid = RdmUid.Parse(uid);
			// NodeIP is the reply's sender, and LastSeen is the time of handling; how a UID seen
			// again is merged is left to RegisterDevice.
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

#region Typed requests

/// <summary>
/// Typed GET and SET requests over <see cref="ArtNetRdmOperation.GetAsync(ArtNetRdmDevice, RdmParameterId, byte[], ushort, CancellationToken)"/>
/// and <see cref="ArtNetRdmOperation.SetAsync"/>. A GET returns null on a timeout, a NACK or data too
/// short for its parameter.
/// </summary>
public static class ArtNetRdmOperationExtensions
{
	public static async ValueTask<RdmDeviceInfo?> GetDeviceInfoAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, int maxAttempts = 0, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
	{
		RdmResponse response = await rdm.GetAsync(device, RdmParameterId.DEVICE_INFO, maxAttempts, timeout, cancellationToken).ConfigureAwait(false);
		// Null when the response is not an ACK or when RdmDeviceInfo.TryParse rejects the data.
		return response.IsAck && RdmDeviceInfo.TryParse(response.ParameterData, out RdmDeviceInfo? info) ? info : null;
	}

	/// <summary>
	/// Big-endian, e.g. 0x01 0x2C gives 300. One attempt unless told otherwise: this read is the
	/// keep-alive's single ping, whose failure threshold does the retrying.
	/// </summary>
	public static async ValueTask<ushort?> GetDmxStartAddressAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, int maxAttempts = 1, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
	{
		RdmResponse response = await rdm.GetAsync(device, RdmParameterId.DMX_START_ADDRESS, maxAttempts, timeout, cancellationToken).ConfigureAwait(false);
		// An ACK carrying fewer than two bytes still gives null.
		return response.IsAck && response.ParameterData.Length >= 2 ? BinaryPrimitives.ReadUInt16BigEndian(response.ParameterData) : null;
	}

	public static ValueTask<string?> GetDeviceLabelAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, CancellationToken cancellationToken = default)
		=> GetTextAsync(rdm, device, RdmParameterId.DEVICE_LABEL, cancellationToken);

	public static ValueTask<string?> GetSoftwareVersionLabelAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, CancellationToken cancellationToken = default)
		=> GetTextAsync(rdm, device, RdmParameterId.SOFTWARE_VERSION_LABEL, cancellationToken);

	public static async ValueTask<RdmSupportedParameters?> GetSupportedParametersAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, CancellationToken cancellationToken = default)
	{
		RdmResponse response = await rdm.GetAsync(device, RdmParameterId.SUPPORTED_PARAMETERS, null, 0, cancellationToken).ConfigureAwait(false);
		return response.IsAck && RdmSupportedParameters.TryParse(response.ParameterData, out RdmSupportedParameters? supported) ? supported : null;
	}

	/// <summary>
	/// The reply is the personality number, its slot count (big-endian) and up to 32 ASCII characters.
	/// </summary>
	public static async ValueTask<RdmPersonalityDescription?> GetPersonalityDescriptionAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, byte personality, CancellationToken cancellationToken = default)
	{
		// The requested personality number is the single byte of parameter data.
		RdmResponse response = await rdm.GetAsync(device, RdmParameterId.DMX_PERSONALITY_DESCRIPTION, [personality], 0, cancellationToken).ConfigureAwait(false);
		byte[] data = response.ParameterData;
		// Three bytes hold the number and the slot count; e.g. 02 00 10 followed by "8ch" gives
		// personality 2, 16 slots, description "8ch".
		if (!response.IsAck || data.Length < 3)
			return null;

		return new RdmPersonalityDescription
		{
			Personality = data[0],
			SlotCount = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(1)),
			Description = Encoding.ASCII.GetString(data, 3, data.Length - 3).TrimEnd('\0')
		};
	}

	public static ValueTask<RdmResponse> SetIdentifyAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, bool identify, CancellationToken cancellationToken = default)
		=> rdm.SetAsync(device, RdmParameterId.IDENTIFY_DEVICE, [identify ? (byte)1 : (byte)0], 0, cancellationToken);

	public static ValueTask<RdmResponse> SetDmxStartAddressAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, ushort startAddress, CancellationToken cancellationToken = default)
		=> rdm.SetAsync(device, RdmParameterId.DMX_START_ADDRESS, [(byte)(startAddress >> 8), (byte)startAddress], 0, cancellationToken);

	public static ValueTask<RdmResponse> SetPersonalityAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, byte personality, CancellationToken cancellationToken = default)
		=> rdm.SetAsync(device, RdmParameterId.DMX_PERSONALITY, [personality], 0, cancellationToken);

	/// <summary>
	/// Labels are ASCII and cut to 32 characters.
	/// </summary>
	public static ValueTask<RdmResponse> SetDeviceLabelAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, string label, CancellationToken cancellationToken = default)
		=> rdm.SetAsync(device, RdmParameterId.DEVICE_LABEL, Encoding.ASCII.GetBytes(label.Length > 32 ? label[..32] : label), 0, cancellationToken);

	public static ValueTask<RdmResponse> SetFactoryDefaultsAsync(this ArtNetRdmOperation rdm, ArtNetRdmDevice device, CancellationToken cancellationToken = default)
		=> rdm.SetAsync(device, RdmParameterId.FACTORY_DEFAULTS, null, 0, cancellationToken);

	/// <summary>
	/// ASCII text with trailing NULs trimmed.
	/// </summary>
	private static async ValueTask<string?> GetTextAsync(ArtNetRdmOperation rdm, ArtNetRdmDevice device, RdmParameterId parameterId, CancellationToken cancellationToken)
	{
		RdmResponse response = await rdm.GetAsync(device, parameterId, null, 0, cancellationToken).ConfigureAwait(false);
		// Any ACK gives a string, so an ACK with no data yields an empty string rather than null.
		return response.IsAck ? Encoding.ASCII.GetString(response.ParameterData).TrimEnd('\0') : null;
	}
}

#endregion
