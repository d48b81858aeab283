/*
 * Polls the machine's network adapters on a timer and keeps ActiveInterfaces in step with the IPv4
 * addresses of Ethernet and Wi-Fi adapters that are up, creating a T for each new address. The
 * constructor runs one scan before starting the timer, so the cache is already filled when
 * construction returns; later scans run on timer threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Core.Ext;
using DynamicData;

namespace Core.Services;

public class PollingInterfaceWatcher<T> : InterfaceWatcherBase where T : class, IUDPInterface
{
	private readonly System.Timers.Timer UpdateTimer;

	public PollingInterfaceWatcher(bool bindToInterfaceIP = true, double pollIntervalMs = 3000.0)
		: base(bindToInterfaceIP)
	{
		UpdateAdapters();
		UpdateTimer = new System.Timers.Timer(pollIntervalMs)
		{
			AutoReset = true
		};
		UpdateTimer.Elapsed += delegate
		{
			UpdateAdapters();
		};
		UpdateTimer.Start();
	}

	protected virtual void UpdateAdapters()
	{
		try
		{
			// An adapter with two matching addresses yields two entries, one per address.
			List<(uint Key, NetworkInterface Nic, UnicastIPAddressInformation Ip)> discovered = (from ni in NetworkInterface.GetAllNetworkInterfaces()
				where ni.OperationalStatus == OperationalStatus.Up && (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
				from ip in ni.GetIPProperties().UnicastAddresses
				where ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.IsLocal()
				select (ip.Address.ToInt(), ni, ip)).ToList();
			HashSet<uint> currentKeys = discovered.Select(((uint Key, NetworkInterface, UnicastIPAddressInformation) d) => d.Key).ToHashSet();
			ActiveInterfaces.Edit(delegate(ISourceUpdater<IUDPInterface, uint> u)
			{
				// Iterates over a snapshot because items are removed inside the loop; interfaces
				// whose address no longer appears are dropped.
				foreach (IUDPInterface item in u.Items.ToList())
				{
					if (!currentKeys.Contains(item.IPAddress.ToInt()))
					{
						u.Remove(item);
					}
				}
				foreach (var entry in discovered)
				{
					// Existing entries are kept rather than rebuilt, so an interface object
					// survives across scans while its address stays present.
					if (!u.Lookup(entry.Key).HasValue)
					{
						u.AddOrUpdate(typeof(T).CreateInstance<T>(entry.Nic, entry.Ip.Address, (IPAddress?)entry.Ip.IPv4Mask, BindToInterfaceIP));
					}
				}
			});
		}
		catch (Exception inner)
		{
			Log.Exception(new Exception("Error while updating adapters.", inner));
		}
	}

	public override void Dispose()
	{
		UpdateTimer.Dispose();
		base.Dispose();
	}
}
