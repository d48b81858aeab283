/*
 * Lists a network adapter's IPv4 unicast addresses, and narrows that list either to the private
 * ranges that IsLocal accepts or to its first entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Core.Net.Ext;

public static class NetworkInterfaceExt
{
    public static IEnumerable<IPAddress> Addresses(this NetworkInterface adapter)
    {
        return adapter.GetIPProperties()
            .UnicastAddresses
            .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(x => x.Address).Where(x => x != null);
    }
    
    public static IEnumerable<IPAddress> LocalAddresses(this NetworkInterface adapter)
    {
        return Addresses(adapter).Where(x => x.IsLocal());
    }
    
    public static IPAddress DefaultAddress(this NetworkInterface adapter)
    {
        // Null when the adapter has no IPv4 address. "First" follows the order GetIPProperties
        // reports.
        return Addresses(adapter).FirstOrDefault();
    }
}
