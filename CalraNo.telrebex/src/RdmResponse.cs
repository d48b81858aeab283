/*
 * Wraps an optional RDM packet, where a null packet means the request timed out. A timeout reports
 * its response type as NackReason but has no NACK reason code. It also has empty parameter data.
 */
using System.Buffers.Binary;
using CalraNo.telrebex.RDM;
using CalraNo.telrebex.RDM.Ftc;
using CalraNo.telrebex.RDM.PidData;

namespace CalraNo.telrebex;

public sealed class RdmResponse
{
    public RdmPacket? Packet { get; init; }

    public bool TimedOut => Packet is null;

    public RdmResponseType ResponseType => Packet?.ResponseType ?? RdmResponseType.NackReason;

    public bool IsAck => Packet is not null && Packet.ResponseType is RdmResponseType.Ack or RdmResponseType.AckOverflow;

    public byte[] ParameterData => Packet?.ParameterData ?? [];

    /// <summary>
    /// The reason code is read big-endian from the first two parameter bytes, so 0x00 0x05 gives 5.
    /// With fewer than two bytes it is null.
    /// </summary>
    public RdmNackReason? NackReason => Packet is { ResponseType: RdmResponseType.NackReason, ParameterData.Length: >= 2 } p ? (RdmNackReason)(((ushort)p.ParameterData[0] << 8 | (ushort)p.ParameterData[1])) : null;

    public static RdmResponse Timeout() => new();

    public override string ToString() => TimedOut ? "Timeout" : NackReason is RdmNackReason nack ? $"NACK ({nack})" : ResponseType.ToString();
}
