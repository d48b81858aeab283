/*
 * Holds one node's identity, switch settings, port layout and output port addresses as init-only
 * values, with a key that separates several bind indexes reported from one IP address.
 */
using System.Net;

namespace CalraNo.telrebex;

public sealed class ArtNetNode
{
    public IPAddress NodeIP { get; init; } = IPAddress.None;

    public IPAddress BindIP { get; init; } = IPAddress.None;

    public byte BindIndex { get; init; }

    public ushort Port { get; init; }

    public ushort FirmwareVersion { get; init; }

    public byte NetSwitch { get; init; }

    public byte SubSwitch { get; init; }

    public ushort OemCode { get; init; }

    public ushort ManufacturerCode { get; init; }

    public string ShortName { get; init; } = string.Empty;

    public string LongName { get; init; } = string.Empty;

    public ushort PortCount { get; init; }

    public byte[] PortTypes { get; init; } = [];

    public byte[] MacAddress { get; init; } = [];

    public ArtNetOutputPort[] OutputPorts { get; init; } = [];

    public ArtNetPortAddress[] OutputPortAddresses { get; init; } = [];

    public DateTimeOffset LastSeen { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Joins node IP and bind index, so bind index 2 on a node gives "&lt;ip&gt;-2"; two entries
    /// sharing an IP differ only by this suffix.
    /// </summary>
    public string Key => $"{NodeIP}-{BindIndex}";
}
