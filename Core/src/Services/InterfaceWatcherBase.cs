/*
 * Keeps the active UDP interfaces in a DynamicData cache that derived classes fill, and reports
 * whether an address falls in any of their subnets.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Core.Ext;
using DynamicData;

namespace Core.Services;

public abstract class InterfaceWatcherBase : IInterfaceWatcher, IDisposable
{
	/// <summary>
	/// Keyed by each interface's address converted to an integer, so there is one entry per
	/// address.
	/// </summary>
	public SourceCache<IUDPInterface, uint> ActiveInterfaces { get; } = new SourceCache<IUDPInterface, uint>((IUDPInterface x) => x.IPAddress.ToInt());


	public bool BindToInterfaceIP { get; set; }

	protected InterfaceWatcherBase(bool bindToInterfaceIP = true)
	{
		BindToInterfaceIP = bindToInterfaceIP;
	}

	public virtual bool IsReachableIP(IPAddress address)
	{
		return ActiveInterfaces.Items.Any((IUDPInterface x) => Core.Ext.IPAddressExtensions.IsInSubnet(x.IPAddress, address, x.Netmask));
	}

	public virtual void Dispose()
	{
		ActiveInterfaces.Dispose();
	}
}
