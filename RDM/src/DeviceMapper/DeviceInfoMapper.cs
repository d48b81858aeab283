/*
 * Copies a DEVICE_INFO GET response onto a device's properties. The protocol and software versions
 * are rebuilt as version objects, and the other fields are copied over as whole response
 * properties. Mapping runs only from response to device; building a SET request from the device
 * throws.
 */
using Core;
using Core.Ext;
using DynamicData;
using RDM.PID.PD;
using System;

namespace RDM.DeviceMapper;

public class DeviceInfoMapper : IPDMapper
{
    public bool AppliesTo( ParameterId pid )
    {
        return pid == ParameterId.DEVICE_INFO;
    }

    public void MapTo( IRDMDevice target, PDSection get_response, ChangedSource changedSource )
    {
        // The protocol version is built from two single-byte fields, e.g. major 1, minor 0 gives
        // 1.0.
        target.SetOrCreateProperty( "RdmVersion", new Version( ( byte ) get_response[ "ProtocolMajor" ], ( byte ) get_response[ "ProtocolMinor" ] ), changedSource );
        // These fields are passed on as whole response properties, not read by value like the two
        // version fields above.
        target.SetOrCreatePropertyFrom( get_response.GetProperty( "DeviceModelId" ), changedSource );
        target.SetOrCreatePropertyFrom( get_response.GetProperty( "ProductCategory" ), changedSource );

        // The 32-bit software id is unpacked one byte per version part, most significant byte
        // first.
        FirmwareVersion softwareVersion = new FirmwareVersion( ( uint ) get_response.GetProperty("SoftwareVersionId").Value );
        target.SetOrCreateProperty( "SoftwareVersion", softwareVersion, changedSource );
        target.SetOrCreatePropertyFrom( get_response.GetProperty( "DmxPersonality" ), changedSource );
        target.SetOrCreatePropertyFrom( get_response.GetProperty( "DmxStartAddress" ), changedSource );
        target.SetOrCreatePropertyFrom( get_response.GetProperty( "SensorCount" ), changedSource );
        target.SetOrCreatePropertyFrom( get_response.GetProperty( "SubDeviceCount" ), changedSource );
    }

    public void MapFrom( IRDMDevice source, PDSection set_request )
    {
        // DEVICE_INFO is mapped one way only, so no SET request may be routed here.
        throw new NotSupportedException();
    }
}
