/*
 * Wraps UDP sockets on one local IPv4 endpoint for unicast sending, broadcasting and receiving,
 * and pushes each non-empty received datagram into PacketStream as a UDPRawPacket with its sender.
 * The constructor allocates the sockets at once. On Android and iOS three separate sockets are
 * created, and the receiving one is bound to any address on the local port. Elsewhere one
 * broadcast-enabled socket fills all three roles. Receiving runs as a chain of BeginReceive
 * callbacks that re-arms itself after each datagram and stops once Dispose has cleared or closed
 * the receiving socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Reactive.Subjects;
using Core.Services;
using Core.Net.Misc;

namespace Core.Net
{
    public class BroadcastInterface : IDisposable
    {
        /// <summary>
        /// On non-mobile platforms all three fields hold the same UdpClient, and Dispose compares
        /// references so a shared instance is closed once.
        /// </summary>
        private UdpClient? SendSocket;
        private UdpClient? BroadcastSocket;
        private UdpClient? ReceiveSocket;
        /// <summary>
        /// Default target of Broadcast when no endpoint is passed.
        /// </summary>
        public IPEndPoint? BroadcastEndpoint { get; set; }
        public IPEndPoint LocalEndPoint { get; protected set; }
        /// <summary>
        /// OnNext runs synchronously inside the receive callback, so a slow subscriber delays the
        /// next BeginReceive.
        /// </summary>
        public Subject<UDPRawPacket> PacketStream = new Subject<UDPRawPacket>();

        public BroadcastInterface(IPEndPoint localEndPoint, IPEndPoint? broadcastEndPoint)
        {
            LocalEndPoint = localEndPoint;
            BroadcastEndpoint = broadcastEndPoint;
            AllocateSockets();
        }

        protected void AllocateSockets()
        {
            try
            {
                SendSocket = new UdpClient(AddressFamily.InterNetwork);
                SendSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                SendSocket.Client.Bind(LocalEndPoint);

                if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
                {
                    var any = new IPEndPoint(IPAddress.Any, LocalEndPoint.Port);

                    BroadcastSocket = new UdpClient(AddressFamily.InterNetwork);
                    BroadcastSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                    BroadcastSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    BroadcastSocket.Client.Bind(LocalEndPoint);

                    ReceiveSocket = new UdpClient(AddressFamily.InterNetwork);
                    ReceiveSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                    ReceiveSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    ReceiveSocket.Client.Bind(any);
                }
                else
                {
                    // Enabling Broadcast on the shared socket lets one bound socket both unicast
                    // and broadcast.
                    SendSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    BroadcastSocket = SendSocket;
                    ReceiveSocket = SendSocket;
                }

                // Starts the receive loop, which OnUdpReceived re-arms after each datagram.
                ReceiveSocket.BeginReceive(new AsyncCallback(OnUdpReceived), null!);
            }
            catch (Exception ex)
            {
                // Any failure, such as the port already being in use, is rethrown with the
                // endpoint in the message and the original as inner exception.
                throw new Exception($"Could not allocate socket on endpoint {LocalEndPoint}. Please close other applications using this socket and try again.", ex);
            }
        }

        /// <summary>
        /// Ends the pending receive, publishes the datagram and then starts the next receive, so
        /// only one receive is outstanding at a time.
        /// </summary>
        private void OnUdpReceived(IAsyncResult ar)
        {
            // Dispose nulls the field, so a callback that fires afterwards ends the loop here.
            if (ReceiveSocket == null) return;

            // EndReceive overwrites this placeholder with the actual sender address.
            IPEndPoint any = new IPEndPoint(IPAddress.Any, 0);
            // Once the socket is disposed, EndReceive throws inside the callback; the exception
            // is caught and the loop ends there.
            byte[] message;
            try
            {
                message = ReceiveSocket.EndReceive(ar, ref any!);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // A reset or aborted receive drops this datagram; the loop re-arms below.
                message = [];
            }

            // Empty datagrams and dropped receives publish nothing.
            if (message.Count() > 0)
            {
                UDPRawPacket packet = new UDPRawPacket();
                packet.Sender = any;
                packet.Data = message;
                PacketStream?.OnNext(packet);
            }
            // The null check covers Dispose clearing the field while the packet was being
            // published. If the socket is disposed in between, the ObjectDisposedException ends
            // the loop quietly.
            try { ReceiveSocket?.BeginReceive(new AsyncCallback(OnUdpReceived), null!); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Sends from the socket bound to LocalEndPoint, so the datagram comes from the known port.
        /// Does nothing after Dispose.
        /// </summary>
        public void Send(byte[] data, IPEndPoint endpoint)
        {
            if (SendSocket == null) return;
            SendSocket.Client.SendTo(data, endpoint);
        }

        /// <summary>
        /// An explicit endpoint overrides BroadcastEndpoint for this call only.
        /// </summary>
        public void Broadcast(byte[] data, IPEndPoint? broadcastEndPoint = null)
        {
            if (BroadcastSocket == null) return;
            var endpoint = broadcastEndPoint ?? BroadcastEndpoint;
            BroadcastSocket.Client.SendTo(data, endpoint!);
        }

        /// <summary>
        /// Disposes each distinct socket once, because outside mobile platforms all three fields
        /// point to one UdpClient. Nulling the fields afterwards makes Send, Broadcast and the
        /// receive callback return early.
        /// </summary>
        public void Dispose()
        {
            SendSocket?.Dispose();
            if (BroadcastSocket != SendSocket)
            {
                BroadcastSocket?.Dispose();
            }

            if (ReceiveSocket != SendSocket && ReceiveSocket != BroadcastSocket)
            {
                ReceiveSocket?.Dispose();
            }

            SendSocket = null;
            BroadcastSocket = null;
            ReceiveSocket = null;
        }
    }
}
