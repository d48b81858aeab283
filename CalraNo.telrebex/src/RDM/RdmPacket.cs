using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM;

/// <summary>
/// Represents an RDM (Remote Device Management) packet.
/// </summary>
public class RdmPacket
{
	/// <summary>
	/// Gets the start code (0xCC for RDM).
	/// </summary>
	public byte StartCode { get; init; }

	/// <summary>
	/// Gets the sub start code (0x01).
	/// </summary>
	public byte SubStartCode { get; init; }

	/// <summary>
	/// Gets the message length (excluding checksum).
	/// </summary>
	public byte MessageLength { get; init; }

	/// <summary>
	/// Gets the destination UID.
	/// </summary>
	public RdmUid DestinationUid { get; init; }

	/// <summary>
	/// Gets the source UID.
	/// </summary>
	public RdmUid SourceUid { get; init; }

	/// <summary>
	/// Gets the transaction number.
	/// </summary>
	public byte TransactionNumber { get; init; }

	/// <summary>
	/// Gets the port ID or response type (for responses).
	/// </summary>
	public byte PortIdOrResponseType { get; init; }

	/// <summary>
	/// Gets the message count.
	/// </summary>
	public byte MessageCount { get; init; }

	/// <summary>
	/// Gets the sub-device.
	/// </summary>
	public ushort SubDevice { get; init; }

	/// <summary>
	/// Gets the command class.
	/// </summary>
	public RdmCommandClass CommandClass { get; init; }

	/// <summary>
	/// Gets the parameter ID (PID).
	/// </summary>
	public RdmParameterId ParameterId { get; init; }

	/// <summary>
	/// Gets the parameter data length.
	/// </summary>
	public byte ParameterDataLength { get; init; }

	/// <summary>
	/// Gets the parameter data.
	/// </summary>
	public byte[] ParameterData { get; init; } = [];

	/// <summary>
	/// Gets the checksum.
	/// </summary>
	public ushort Checksum { get; init; }

	/// <summary>
	/// Gets the response type (for ACK responses).
	/// </summary>
	public RdmResponseType ResponseType => (RdmResponseType)PortIdOrResponseType;

	/// <summary>
	/// Gets the port ID (for outgoing packets).
	/// </summary>
	public byte PortId => PortIdOrResponseType;

	/// <summary>
	/// Determines whether this packet is a response.
	/// </summary>
	public bool IsResponse => CommandClass is RdmCommandClass.DiscoveryCommandResponse
		or RdmCommandClass.GetCommandResponse
		or RdmCommandClass.SetCommandResponse;
}
