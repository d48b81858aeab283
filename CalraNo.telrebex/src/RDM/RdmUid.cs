using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM;

/// <summary>
/// Represents an RDM Unique Identifier (UID) consisting of a manufacturer ID and device ID.
/// </summary>
/// <param name="manufacturerId">The 16-bit manufacturer ID.</param>
/// <param name="deviceId">The 32-bit device ID.</param>
public readonly struct RdmUid(ushort manufacturerId, uint deviceId) : IEquatable<RdmUid>
{
	/// <summary>
	/// Broadcast UID that addresses all devices.
	/// </summary>
	public static readonly RdmUid BroadcastAll = new(0xFFFF, 0xFFFFFFFF);

	/// <summary>
	/// Gets the size of a UID in bytes.
	/// </summary>
	public const int Size = 6;

	/// <summary>
	/// Gets the manufacturer ID.
	/// </summary>
	public ushort ManufacturerId { get; } = manufacturerId;

	/// <summary>
	/// Gets the device ID.
	/// </summary>
	public uint DeviceId { get; } = deviceId;

	/// <summary>
	/// Parses a UID from a byte span.
	/// </summary>
	public static RdmUid Parse(ReadOnlySpan<byte> data)
	{
		// Only the first 6 bytes are read; longer spans are accepted.
		if (data.Length < Size)
		{
			throw new ArgumentException($"Data must be at least {Size} bytes.", nameof(data));
		}

		// Manufacturer in the first two bytes, device in the next four, all big-endian; e.g. 00 01
		// 00 00 00 02 gives 0001:00000002.
		ushort manufacturerId = BinaryPrimitives.ReadUInt16BigEndian(data);
		uint deviceId = BinaryPrimitives.ReadUInt32BigEndian(data[2..]);

		return new RdmUid(manufacturerId, deviceId);
	}

	/// <summary>
	/// Writes the UID to a byte span.
	/// </summary>
	public void WriteTo(Span<byte> destination)
	{
		if (destination.Length < Size)
		{
			throw new ArgumentException($"Destination must be at least {Size} bytes.", nameof(destination));
		}

		BinaryPrimitives.WriteUInt16BigEndian(destination, ManufacturerId);
		BinaryPrimitives.WriteUInt32BigEndian(destination[2..], DeviceId);
	}

	/// <summary>
	/// Gets a value indicating whether this is a broadcast UID.
	/// </summary>
	public bool IsBroadcast => ManufacturerId == 0xFFFF && DeviceId == 0xFFFFFFFF;

	/// <summary>
	/// Gets a value indicating whether this is a manufacturer-specific broadcast UID.
	/// </summary>
	public bool IsManufacturerBroadcast => DeviceId == 0xFFFFFFFF && ManufacturerId != 0xFFFF;

	/// <inheritdoc/>
	public bool Equals(RdmUid other) => ManufacturerId == other.ManufacturerId && DeviceId == other.DeviceId;

	/// <inheritdoc/>
	public override bool Equals(object? obj) => obj is RdmUid other && Equals(other);

	/// <inheritdoc/>
	public override int GetHashCode() => HashCode.Combine(ManufacturerId, DeviceId);

	/// <inheritdoc/>
	public static bool operator ==(RdmUid left, RdmUid right) => left.Equals(right);

	/// <inheritdoc/>
	public static bool operator !=(RdmUid left, RdmUid right) => !left.Equals(right);

	/// <inheritdoc/>
	public override string ToString() => $"{ManufacturerId:X4}:{DeviceId:X8}";
}
