/*
 * Immutable records describe RDM devices reached through Art-Net nodes and the individual node
 * ports. Port snapshots derive string keys from node IP, universe and port number for lookup.
 */
using System;
using System.Net;
using CalraNo.telrebex.RDM;

namespace LanteTra.Services;

public sealed record ArtNetDeviceSnapshot(
    RdmUid Uid,
    string NodeName,
    IPAddress? NodeIP,
    ushort Universe,
    ArtNetDeviceDetails Details,
    bool IsConnected = true);

public sealed record ArtNetPortSnapshot(
    IPAddress? NodeIP,
    ushort Universe,
    string NodeName,
    int PortNumber,
    string ShortName = "",
    string LongName = "",
    IPAddress? BindIP = null,
    byte BindIndex = 0,
    ushort UdpPort = 0,
    ushort FirmwareVersion = 0,
    ushort OemCode = 0,
    ushort ManufacturerCode = 0,
    int NodePortCount = 0,
    byte Net = 0,
    byte SubNet = 0,
    byte UniverseIndex = 0,
    string MacAddress = "",
    DateTimeOffset? LastSeen = null)
{
    /// <summary>
    /// Including the port number keeps ports on the same node and universe distinct; a null NodeIP
    /// interpolates as empty, giving "|5|1".
    /// </summary>
    public string Key => $"{NodeIP}|{Universe}|{PortNumber}";

    /// <summary>
    /// Omits the port, so ports sharing node and universe share this key.
    /// </summary>
    public string AddressKey => BuildAddressKey(NodeIP, Universe);

    public string DisplayName => $"{NodeName} Port {PortNumber}";

    public static string BuildAddressKey(IPAddress? nodeIP, ushort universe)
        => $"{nodeIP}|{universe}";
}
