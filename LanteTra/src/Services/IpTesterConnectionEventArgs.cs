/*
 * Immutable event data pairing a connected/disconnected flag with a port name.
 */
namespace LanteTra.Services;

public sealed record IpTesterConnectionEventArgs(bool IsConnected, string PortName);
