using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM;

/// <summary>
/// Codec for RDM packets: parsing and serialization.
/// </summary>
public static class RdmPacketParser
{
	/// <summary>
	/// Attempts to parse an RDM packet (without start code) from the provided data.
	/// </summary>
	public static bool TryParse(ReadOnlySpan<byte> data, out RdmPacket? packet)
	{
		packet = null;

		// Minimum packet size: sub-start code (1) + length (1) + 
		// dest UID (6) + src UID (6) + trans num (1) + port ID (1) + msg count (1) +
		// sub device (2) + command class (1) + PID (2) + PDL (1) + checksum (2) = 25 bytes
		if (data.Length < 25)
			return false;

		// The caller has already stripped the 0xCC start code, so offsets here are one less than
		// in the serialized buffer.
		byte subStartCode = data[0];
		byte messageLength = data[1];

		if (subStartCode != RdmConstants.ScSubMessage)
			return false;

		// Check packet length: start code is not included, checksum is
		int expectedTotalLength = messageLength + 1;
		if (messageLength < 1 || data.Length < expectedTotalLength)
			return false;

		// Verify checksum
		ushort calculatedChecksum = CalculateChecksum(data[..(messageLength - 1)]);
		ushort actualChecksum = BinaryPrimitives.ReadUInt16BigEndian(data[(messageLength - 1)..]);

		if (calculatedChecksum != actualChecksum)
			return false;

		RdmUid destinationUid = RdmUid.Parse(data[2..]);
		RdmUid sourceUid = RdmUid.Parse(data[8..]);
		byte transactionNumber = data[14];
		byte portIdOrResponseType = data[15];
		byte messageCount = data[16];
		ushort subDevice = BinaryPrimitives.ReadUInt16BigEndian(data[17..]);
		RdmCommandClass commandClass = (RdmCommandClass)data[19];
		RdmParameterId parameterId = (RdmParameterId)BinaryPrimitives.ReadUInt16BigEndian(data[20..]);
		byte parameterDataLength = data[22];

		// Rejects a PDL that would read past the declared message length.
		if (23 + parameterDataLength > messageLength) // 23 bytes from sub-start code to PDL field (inclusive)
			return false;

		byte[] parameterData = parameterDataLength > 0 ? data.Slice(23, parameterDataLength).ToArray() : [];

		packet = new RdmPacket
		{
			StartCode = RdmConstants.ScRdm,
			SubStartCode = subStartCode,
			MessageLength = messageLength,
			DestinationUid = destinationUid,
			SourceUid = sourceUid,
			TransactionNumber = transactionNumber,
			PortIdOrResponseType = portIdOrResponseType,
			MessageCount = messageCount,
			SubDevice = subDevice,
			CommandClass = commandClass,
			ParameterId = parameterId,
			ParameterDataLength = parameterDataLength,
			ParameterData = parameterData,
			Checksum = actualChecksum,
		};

		return true;
	}

	/// <summary>
	/// Calculates the RDM checksum for the given data, including the start code.
	/// </summary>
	public static ushort CalculateChecksum(ReadOnlySpan<byte> data)
	{
		// The sum starts at 0xCC because the start code counts toward the checksum but is not in
		// the data.
		int sum = RdmConstants.ScRdm;
		for (int i = 0; i < data.Length; i++)
		{
			sum += data[i];
		}

		// Wraps at 16 bits; e.g. a sum of 0x1_0005 yields 0x0005.
		return (ushort)(sum & 0xFFFF);
	}

	/// <summary>
	/// Serializes an RDM packet to bytes.
	/// </summary>
	public static byte[] Serialize(RdmPacket packet)
	{
		// Calculate total packet length: 24 bytes header + parameter data + 2 bytes checksum
		int messageLength = 24 + packet.ParameterDataLength;
		byte[] data = new byte[messageLength + 2]; // +2 for checksum

		data[0] = RdmConstants.ScRdm;
		data[1] = RdmConstants.ScSubMessage;
		// Lengths above 255 (PDL over 231) would be truncated by this cast.
		data[2] = (byte)messageLength;
		packet.DestinationUid.WriteTo(data.AsSpan(3));
		packet.SourceUid.WriteTo(data.AsSpan(9));
		data[15] = packet.TransactionNumber;
		data[16] = packet.PortIdOrResponseType;
		data[17] = packet.MessageCount;
		BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(18), packet.SubDevice);
		data[20] = (byte)packet.CommandClass;
		BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(21), (ushort)packet.ParameterId);
		data[23] = packet.ParameterDataLength;
		if (packet.ParameterData.Length > 0)
		{
			packet.ParameterData.AsSpan().CopyTo(data.AsSpan(24));
		}

		// Calculate and write checksum (over all data from start code through parameter data)
		ushort checksum = CalculateChecksum(data.AsSpan(1, messageLength - 1));
		BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(messageLength), checksum);

		return data;
	}
}
