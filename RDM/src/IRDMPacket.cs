/*
 * Read-only view of one packet: source and destination, sub-device, transaction number, command
 * class, parameter id and its data.
 */
using RDM.PID.PD;

namespace RDM;

public interface IRDMPacket
{
	RdmUid DestinationId { get; }

	RdmUid SourceId { get; }

	ushort SubDevice { get; }

	byte TransactionNumber { get; }

	RDMCommandClass CommandClass { get; }

	ParameterId ParameterId { get; }

	PDSection PDSection { get; }
}
