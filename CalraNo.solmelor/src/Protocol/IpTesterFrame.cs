namespace CalraNo.solmelor.Protocol;

/// <summary>
/// One parsed IPT data frame: header fields, payload and the received CRC-16.
/// </summary>
/// <param name="MessageType">Request or response.</param>
/// <param name="TransactionId">Transaction ID that pairs a response with its request.</param>
/// <param name="CommandCode">Raw command byte.</param>
/// <param name="Payload">Data bytes between the length field and the CRC.</param>
/// <param name="Crc">CRC-16 as received.</param>
public sealed record IpTesterFrame(MessageType MessageType, byte TransactionId, byte CommandCode, ReadOnlyMemory<byte> Payload, ushort Crc)
{
    /// <summary>The command byte as a known command ID.</summary>
    public CommandId Command => (CommandId)CommandCode;

    public int PayloadLength => Payload.Length;
}
