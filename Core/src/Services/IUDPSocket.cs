/*
 * Declares a disposable UDP socket that sends to an endpoint or broadcasts, exposing raw packets
 * through a Reactive Subject.
 */
using System;
using System.Net;

namespace Core.Services {
  public interface IUDPSocket : IDisposable {
    System.Reactive.Subjects.Subject<UDPRawPacket> PacketStream { get; }
    void Send(byte[] data, IPEndPoint endpoint);
    void Broadcast(byte[] data, IPEndPoint broadcastEndPoint = null!);
  }
}
