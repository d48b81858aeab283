/*
 * Wraps an IPv4 UdpClient with broadcast enabled, binds it in the constructor and immediately
 * starts a background receive loop that publishes each non-empty datagram on PacketStream. Send
 * and Broadcast log socket errors instead of throwing, and Dispose cancels the loop and closes the
 * socket; after that, sends do nothing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading;

namespace Core.Services;

public class UDPSocketBase : IUDPSocket, IDisposable
{
	protected readonly IPEndPoint LocalEndPoint;

	protected readonly IPEndPoint? BroadcastEndPoint;

	protected UdpClient? Socket;

	protected CancellationTokenSource? CancelReceive;

	public Subject<UDPRawPacket> PacketStream { get; } = new Subject<UDPRawPacket>();


	public IPEndPoint? ActualLocalEndPoint => Socket?.Client?.LocalEndPoint as IPEndPoint;

	public UDPSocketBase(IPEndPoint localEndpoint, IPEndPoint? broadcastEndpoint = null)
	{
		LocalEndPoint = localEndpoint;
		BroadcastEndPoint = broadcastEndpoint;
		Allocate();
	}

	protected virtual void Allocate()
	{
		Socket = new UdpClient(AddressFamily.InterNetwork);
		Socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
		Socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
		Socket.Client.Bind(LocalEndPoint);
		StartReceiving();
	}

	/// <summary>
	/// Runs as async void, so failures cannot reach the caller; cancellation and disposal end the
	/// loop quietly, and any other socket error is logged once and ends receiving.
	/// </summary>
	protected async void StartReceiving()
	{
		CancellationTokenSource cts = new CancellationTokenSource();
		CancelReceive = cts;
		// Captures the socket locally so the loop keeps using this instance even after Dispose
		// clears the field.
		UdpClient? socket = Socket;
		try
		{
			while (!cts.Token.IsCancellationRequested)
			{
				UdpReceiveResult result;
				try
				{
					result = await socket!.ReceiveAsync(cts.Token);
				}
				catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
				{
					// A connection-reset error, which Windows can raise after an earlier send
					// reached a closed port, is skipped and receiving continues.
					continue;
				}
				// Zero-length datagrams are dropped rather than published.
				if (result.Buffer.Length != 0)
				{
					PacketStream.OnNext(new UDPRawPacket
					{
						Sender = result.RemoteEndPoint,
						Data = result.Buffer
					});
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (ObjectDisposedException)
		{
		}
		catch (SocketException ex)
		{
			Log.Exception(new Exception($"Receive failed (errno {ex.NativeErrorCode}, {ex.SocketErrorCode}).", ex));
		}
	}

	public virtual void Send(byte[] data, IPEndPoint endpoint)
	{
		try
		{
			Socket?.Client.SendTo(data, endpoint);
		}
		catch (SocketException ex)
		{
			Log.Exception(new Exception($"Send failed (errno {ex.NativeErrorCode}, {ex.SocketErrorCode}) to {endpoint}.", ex));
		}
	}

	public virtual void Broadcast(byte[] data, IPEndPoint? broadcastEndPoint = null)
	{
		IPEndPoint iPEndPoint = broadcastEndPoint ?? BroadcastEndPoint;
		if (iPEndPoint != null)
		{
			try
			{
				Socket?.Client.SendTo(data, iPEndPoint);
			}
			catch (SocketException ex)
			{
				Log.Exception(new Exception($"Broadcast failed (errno {ex.NativeErrorCode}, {ex.SocketErrorCode}) to {iPEndPoint}.", ex));
			}
		}
	}

	public virtual void Dispose()
	{
		try
		{
			// Each step is wrapped on its own so that a failure in one still lets the socket be
			// closed.
			CancelReceive?.Cancel();
		}
		catch
		{
		}
		try
		{
			CancelReceive?.Dispose();
		}
		catch
		{
		}
		CancelReceive = null;
		try
		{
			Socket?.Dispose();
		}
		catch
		{
		}
		Socket = null;
	}
}
