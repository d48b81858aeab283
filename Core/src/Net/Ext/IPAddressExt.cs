/*
 * IPv4 helpers for a loopback test, a private-range test, parsing "address:port" text, and
 * converting an address to a uint.
 */
using System;
using System.Net;

namespace Core.Net.Ext;

public static class IPAddressExt
{
    public static bool IsLoopback(this IPAddress ip)
    {
        return IPAddress.IsLoopback(ip);
    }
    
    public static bool IsLocal(this IPAddress ip)
    {
        if (ip.IsLoopback())
            return false;
        
        var bytes = ip.GetAddressBytes();
        
        if (bytes[0] == 2)
            return true;
            
        if (bytes[0] == 10)
            return true;
            
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            return true;
            
        if (bytes[0] == 192 && bytes[1] == 168)
            return true;
            
        return false;
    }
    
    public static IPEndPoint ToIPEndPoint(this string ipEndPoint)
    {
        if (String.IsNullOrWhiteSpace(ipEndPoint))
            return null;
        
        var ipAddressAndPort = ipEndPoint.Split(':');
        return new IPEndPoint(IPAddress.Parse(ipAddressAndPort[0]), Convert.ToInt32(ipAddressAndPort[1]));
    }
    
    public static uint ToInt(this IPAddress a) 
    { 
        return (uint)IPAddress.HostToNetworkOrder(BitConverter.ToInt32(a.GetAddressBytes(), 0));
    }
}
