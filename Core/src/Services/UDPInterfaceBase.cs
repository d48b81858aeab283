/*
 * Describes one IPv4 address on a network adapter together with its mask and derived broadcast
 * address, and opens UDPSocketBase sockets on it. The adapter may be null; Name and Description
 * then report unknown, and the explicit NetworkInterface member throws.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using Core.Ext;

namespace Core.Services;

public abstract class UDPInterfaceBase : IUDPInterface, IDisposable
{
	public NetworkInterface? NetInterface { get; protected set; }

	NetworkInterface IUDPInterface.NetworkInterface => NetInterface ?? throw new NotSupportedException(GetType().Name + " has no backing NetworkInterface.");

	public virtual string Name => NetInterface?.Name ?? "unknown";

	public virtual string Description => NetInterface?.Description ?? "unknown";

	public IPAddress IPAddress { get; }

	public IPAddress Netmask { get; }

	public virtual PhysicalAddress PhysicalAddress => NetInterface?.GetPhysicalAddress() ?? PhysicalAddress.None;

	public virtual IPAddress BroadcastAddress
	{
		get
		{
			if (!IPAddress.Equals(IPAddress.Any) && !Netmask.Equals(IPAddress.Any))
			{
				return global::System.Net.IPNetwork2.Parse(IPAddress, Netmask).Broadcast;
			}
			return IPAddress.Broadcast;
		}
	}

	public bool BindToInterfaceIP { get; set; }

	protected UDPInterfaceBase(NetworkInterface? networkInterface, IPAddress ipAddress, IPAddress netmask, bool bindToInterfaceIP = true)
	{
		NetInterface = networkInterface;
		IPAddress = ipAddress;
		Netmask = netmask;
		BindToInterfaceIP = bindToInterfaceIP;
	}

	public virtual IUDPSocket Create(int localPort, IPEndPoint? broadcastEndpoint = null)
	{
		// With BindToInterfaceIP false, the socket listens on every local address; broadcasts
		// default to this interface's broadcast address on the same port.
		IPAddress address = (BindToInterfaceIP ? IPAddress : IPAddress.Any);
		IPEndPoint broadcastEndpoint2 = broadcastEndpoint ?? new IPEndPoint(BroadcastAddress, localPort);
		return new UDPSocketBase(new IPEndPoint(address, localPort), broadcastEndpoint2);
	}

	public virtual void Dispose()
	{
	}
}
