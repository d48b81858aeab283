/*
 * Wraps a UDP socket so that its incoming datagrams come out as parsed Art-Net packets, and
 * forwards outgoing packets' raw bytes to it.
 */
using ArtNet.Packets;
using Core;
using Core.Net.UDP;
using Core.Services;
using System;
using System.Net;
using System.Reactive.Linq;

namespace ArtNet
{
    public class ArtNetSocket : IDisposable
    {
        public IObservable<UDPParser.Result> PacketStream;
        protected IUDPSocket UDPSocket;
        protected ArtNetParser ArtNetParser = new ArtNetParser();
        public ArtNetSocket(IUDPSocket udpSocket)
        {
            UDPSocket = udpSocket;

            // Filter, so we only see Art-Net packets
            PacketStream = UDPSocket.PacketStream
                .Select(x =>
                {
                    try
                    {
                        return ArtNetParser.ParseRaw(x);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(new Exception("Malformed packet encountered. Dropping packet.", e), x.Sender?.ToString());
                        return null;
                    }
                })
                .Where(x => x != null)
                .Publish()
                .RefCount();
        }

        public void Send(UDPPacket p, IPEndPoint dest = null)
        {
            UDPSocket.Send(p.Data, dest);
        }

        public void Broadcast(UDPPacket p, IPEndPoint dest = null)
        {
            UDPSocket.Broadcast(p.Data, dest);
        }

        /// <summary>
        /// Disposes the UDP socket that was passed to the constructor, so that socket is owned by
        /// this wrapper from then on.
        /// </summary>
        public void Dispose()
        {
            UDPSocket.Dispose();
        }
    }
}
