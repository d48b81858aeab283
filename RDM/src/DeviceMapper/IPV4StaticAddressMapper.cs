/*
 * Maps an IPV4_STATIC_ADDRESS GET response onto the device as a NetworkAdapter value named
 * Ethernet0. The raw uint address and the netmask field are converted into adapter settings. The
 * set direction throws.
 */
using Core;
using Core.Net.Misc;
using RDM.PID.PD;
using System;

namespace RDM.DeviceMapper;

public class IPV4StaticAddressMapper : IPDMapper
{
    public bool AppliesTo(ParameterId pid)
    {
        return pid == ParameterId.IPV4_STATIC_ADDRESS;
    }

    public void MapTo(IRDMDevice target, PDSection get_response, ChangedSource changedSource)
    {
        Property<uint> staticIpProperty = get_response.GetProperty<uint>( "IPv4Address" );
        Property<byte> netmaskProperty = get_response.GetProperty<byte>( "Netmask" );

        // A fresh adapter is built for every response and stored under the fixed name Ethernet0.
        var ethernet = CObject.Create<NetworkAdapter>( "Ethernet0" );
        ethernet.StaticAddress = NetConverter.UInt32ToIPAddress(staticIpProperty.Value);
        // The netmask field holds a byte prefix length, which is converted into a mask value.
        ethernet.Netmask= NetConverter.CidrToNetmask( netmaskProperty.Value );

        target.SetOrCreateProperty( "Ethernet0", ethernet, changedSource );
    }

    public void MapFrom(IRDMDevice source, PDSection set_request)
    {
        throw new InvalidOperationException();
    }
}
