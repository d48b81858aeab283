/*
 * Carries a received packet and the endpoint it came from as read-only event data for subscribers.
 */
using CalraNo.telrebex.ArtNet;
using System.Net;

namespace CalraNo.telrebex;

public sealed class ArtNetPacketReceivedEventArgs : EventArgs
{
    public ArtNetPacketReceivedEventArgs(ArtNetPacket packet, IPEndPoint remoteEndPoint)
    {
        Packet = packet;
        RemoteEndPoint = remoteEndPoint;
    }

    public ArtNetPacket Packet { get; }

    public IPEndPoint RemoteEndPoint { get; }
}
