/*
 * Turns a uint into an IPAddress by parsing its decimal text.
 */
using System.Net;

namespace Core.Net.Ext;

public static class UIntExt
{
    public static IPAddress ToAddress(this uint address)
    {
        return IPAddress.Parse(address.ToString());
    }
}
