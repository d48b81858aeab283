/*
 * Holds a firmware version as a four-part Version plus an optional text label, both stored as
 * properties. It converts the version to and from a uint that carries one byte per part, and uses
 * that packed value for equality.
 */
using Core;
using System;

namespace RDM.DeviceMapper;

public class FirmwareVersion : CObject
{

	[Internal]
	public IProperty<string> VersionLabelProperty;
	[Internal]
	public IProperty<Version> VersionProperty;
	public Version Version
	{
		get => VersionProperty.Value;
		set => VersionProperty.Value = value;
	}
	public string VersionLabel
	{
		get => VersionLabelProperty.Value;
		set => VersionLabelProperty.Value = value;
	}
	public FirmwareVersion()
	{
		VersionProperty = AddCompileTimeProperty<Version>( nameof( Version ), new Version( 0, 0, 0, 0 ) );
		VersionLabelProperty = AddCompileTimeProperty<string>( nameof( VersionLabel ), null );
	}
	public FirmwareVersion( uint version ) : this()
	{
		FromUInt32( version );
	}

	/// <summary>
	/// Bytes are taken from high to low as major, minor, build and revision, so 0x01020304 becomes
	/// 1.2.3.4.
	/// </summary>
	public void FromUInt32( uint version )
	{
		//MSB major.minor.build.revision LSB
		Version = new Version( ( byte ) ( ( version >> 24 ) & 0xFF ), ( byte ) ( ( version >> 16 ) & 0xFF ), ( byte ) ( ( version >> 8 ) & 0xFF ), ( byte ) ( version & 0xFF ) );
	}

	public uint ToUInt32()
	{
		// Each part must fit in one byte, since a larger part would spill into the neighbouring
		// byte of the result.
		return ( uint ) ( ( Version.Major << 24 ) | ( Version.Minor << 16 ) | ( Version.Build << 8 ) | Version.Revision );
	}

	public override bool Equals( object? o )
	{
		if ( o is not FirmwareVersion other )
			return false;
		// Only the four packed bytes are compared, so the label plays no part in equality.
		return ToUInt32() == other.ToUInt32();
	}

	public override int GetHashCode()
	{
		return Version.GetHashCode();
	}

	public override string ToString()
	{
		return Version?.ToString( 3 ) ?? string.Empty;
	}
}
