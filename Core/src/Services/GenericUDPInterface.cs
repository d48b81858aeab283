/*
 * Concrete UDPInterfaceBase that adds no behaviour; its constructor takes the same four arguments
 * that PollingInterfaceWatcher passes when it creates interfaces.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Core.Services;

public class GenericUDPInterface : UDPInterfaceBase
{
	public GenericUDPInterface(NetworkInterface networkInterface, IPAddress ipAddress, IPAddress netmask, bool bindToInterfaceIP = true)
		: base(networkInterface, ipAddress, netmask, bindToInterfaceIP)
	{
	}
}
