using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM;

/// <summary>
/// Parsed data from a DEVICE_INFO GET response (ANSI E1.20).
/// Parameter data is 19 bytes:
/// protocol major, protocol minor, device model id, product category,
/// software version id, DMX footprint, personality, personality count,
/// start address, subdevice count, sensor count.
/// </summary>
public sealed class RdmDeviceInfo
{
	/// <summary>
	/// Expected length of DEVICE_INFO parameter data.
	/// </summary>
	public const int ParameterDataLength = 19;

	public byte ProtocolVersionMajor { get; init; }
	public byte ProtocolVersionMinor { get; init; }
	public ushort DeviceModelId { get; init; }
	public RdmProductCategory ProductCategory { get; init; }
	public uint SoftwareVersionId { get; init; }
	public ushort Dmx512Footprint { get; init; }
	public byte CurrentPersonality { get; init; }
	public byte PersonalityCount { get; init; }
	public ushort Dmx512StartAddress { get; init; }
	public ushort SubDeviceCount { get; init; }
	public byte SensorCount { get; init; }

	/// <summary>
	/// Extra bytes beyond 19 are ignored; fewer returns false with deviceInfo null.
	/// </summary>
	public static bool TryParse(ReadOnlySpan<byte> parameterData, out RdmDeviceInfo? deviceInfo)
	{
		deviceInfo = null;

		if (parameterData.Length < ParameterDataLength)
			return false;

		deviceInfo = new RdmDeviceInfo
		{
			ProtocolVersionMajor = parameterData[0],
			ProtocolVersionMinor = parameterData[1],
			DeviceModelId = (ushort)((parameterData[2] << 8) | parameterData[3]),
			ProductCategory = (RdmProductCategory)((parameterData[4] << 8) | parameterData[5]),
			SoftwareVersionId = ((uint)parameterData[6] << 24) |
								((uint)parameterData[7] << 16) |
								((uint)parameterData[8] << 8) |
								parameterData[9],
			Dmx512Footprint = (ushort)((parameterData[10] << 8) | parameterData[11]),
			CurrentPersonality = parameterData[12],
			PersonalityCount = parameterData[13],
			Dmx512StartAddress = (ushort)((parameterData[14] << 8) | parameterData[15]),
			SubDeviceCount = (ushort)((parameterData[16] << 8) | parameterData[17]),
			SensorCount = parameterData[18],
		};

		return true;
	}

	public override string ToString() =>
		$"RDM {ProtocolVersionMajor}.{ProtocolVersionMinor}, Model 0x{DeviceModelId:X4}, {ProductCategory}, " +
		$"SW 0x{SoftwareVersionId:X8}, Addr {Dmx512StartAddress}, Footprint {Dmx512Footprint}, " +
		$"Pers {CurrentPersonality}/{PersonalityCount}, Sub {SubDeviceCount}, Sensors {SensorCount}";
}
