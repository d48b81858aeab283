using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM;

/// <summary>
/// Parsed data from a SUPPORTED_PARAMETERS GET response (ANSI E1.20):
/// a tightly packed array of big-endian uint16 PIDs a device supports.
/// </summary>
public sealed class RdmSupportedParameters
{
	/// <summary>
	/// Supported parameter IDs announced by the device.
	/// </summary>
	public required IReadOnlyList<RdmParameterId> ParameterIds { get; init; }

	/// <summary>
	/// Determines whether the device announced support for a given PID.
	/// </summary>
	public bool Supports(RdmParameterId parameterId) => ParameterIds.Contains(parameterId);

	/// <summary>
	/// An odd length is rejected outright; an empty payload yields an empty list, not a failure.
	/// </summary>
	public static bool TryParse(ReadOnlySpan<byte> parameterData, out RdmSupportedParameters? supportedParameters)
	{
		supportedParameters = null;

		if (parameterData.Length % 2 != 0)
			return false;

		List<RdmParameterId> parameterIds = new(parameterData.Length / 2);
		for (int i = 0; i < parameterData.Length; i += 2)
		{
			// Duplicate PIDs are kept as announced.
			parameterIds.Add((RdmParameterId)BinaryPrimitives.ReadUInt16BigEndian(parameterData[i..]));
		}

		supportedParameters = new RdmSupportedParameters { ParameterIds = parameterIds };
		return true;
	}

	public override string ToString() => ParameterIds.Count == 0
		? "SupportedParameters: none"
		: $"SupportedParameters ({ParameterIds.Count}): " + string.Join(", ", ParameterIds.Select(pid => $"0x{(ushort)pid:X4} {pid}"));
}
