/*
 * Carries the command byte and three IPv4 addresses of an IP programming packet; each address
 * stays IPAddress.None when the payload is too short to hold it.
 */
using System.Net;

namespace CalraNo.telrebex.ArtNet;

/// <summary>
/// Represents an ArtIpProg packet.
/// </summary>
public class ArtIpProgPacket : ArtNetPacket
{
    public byte Command { get; init; }
    public IPAddress ProgIp { get; init; } = IPAddress.None;
    public IPAddress ProgSubnetMask { get; init; } = IPAddress.None;
    public IPAddress ProgDefaultGateway { get; init; } = IPAddress.None;

    public ArtIpProgPacket() : base(ArtNetOpCode.OpIpProg) { }
}
