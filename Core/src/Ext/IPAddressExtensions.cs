// Ignore Spelling: Ipv

using System.Net;
using System.Net.Sockets;

namespace Core.Ext;

public static class IPAddressExtensions
{
    public static UInt32 ToInt(this IPAddress a) => (UInt32)IPAddress.HostToNetworkOrder(BitConverter.ToInt32(a.GetAddressBytes(), 0));

    /// <summary>
    /// Loopback addresses are reported as not local before any byte is inspected.
    /// </summary>
    public static bool IsLocal(this IPAddress ip)
    {
        // https://serverfault.com/questions/613024/determine-a-routable-ipv4-vs-non-routable-rfc-1918
        if(IPAddress.IsLoopback(ip))
            return false;

        // Returns true for 10.x.x.x, 172.16–172.31, 192.168.x.x and any address whose first byte
        // is 2; everything else is false.
        var bytes = ip.GetAddressBytes();

        {
            if (bytes[0] == 2)
            {
                return true;
            }
            if(bytes[0]==10) //private
            {
                return true;
            }

            if(bytes[0]== 172 && bytes[1] >= 16 && bytes[1] <= 31) //private
            {
                return true;
            }

            if(bytes[0] == 192 && bytes[1] == 168) //private
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsInSubnet(IPAddress network, IPAddress address, IPAddress subnetMask)
    {
        var n = network.GetAddressBytes();
        var a = address.GetAddressBytes();
        var mask = subnetMask.GetAddressBytes();

        for (int i = 0; i < 4; i++)
        {
            if ((n[i] & mask[i]) != (a[i] & mask[i]))
                return false;
        }
        return true;
    }
}
