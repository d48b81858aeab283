/*
 * Describes one RDM device reached through an Art-Net node: its UID, port address, port, bind
 * index, node IP and when it was seen.
 */
using System.Net;
using CalraNo.telrebex.RDM;

namespace CalraNo.telrebex;

public sealed class ArtNetRdmDevice
{
	public required RdmUid Uid { get; init; }

	public required ArtNetPortAddress PortAddress { get; init; }

	public required byte Port { get; init; }

	public required byte BindIndex { get; init; }

	/// <summary>
	/// When not set, this is IPAddress.None; ArtNetRdmOperation sends here when the runtime's
	/// interface is pinned and keys its per-port gates on it.
	/// </summary>
	public IPAddress NodeIP { get; init; } = IPAddress.None;

	public DateTimeOffset LastSeen { get; init; } = DateTimeOffset.UtcNow;
}
