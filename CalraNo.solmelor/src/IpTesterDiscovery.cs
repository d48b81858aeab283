namespace CalraNo.solmelor;

/// <summary>
/// Finds IP Testers among the serial ports: lists the ports and probes one with a status request.
/// </summary>
public static class IpTesterDiscovery
{
    /// <summary>USB vendor and product IDs of IP Tester hardware (0483:0003, as the simulator reports too).</summary>
    public static IReadOnlySet<(ushort VendorId, ushort ProductId)> KnownUsbIds { get; } = new HashSet<(ushort VendorId, ushort ProductId)> { (0x0483, 0x0003) };

    /// <summary>Names of the serial ports present, the simulated port included while it is enabled.</summary>
    public static IReadOnlyList<string> GetPortNames() => IpTesterClient.GetAvailablePortNames();

    /// <summary>Every present port with its description; which of them is an IP Tester only a probe tells.</summary>
    public static IReadOnlyList<SerialPortInfo> GetCandidatePorts() => IpTesterClient.GetAvailablePorts();

    public static Task<IpTesterProbeResult> ProbeAsync(SerialPortInfo port, TimeSpan timeout, CancellationToken cancellationToken = default)
        => ProbeAsync(port.PortName, timeout, cancellationToken);

    /// <summary>
    /// Opens the port, asks for the device status within <paramref name="timeout"/> and closes the
    /// port again. A valid status response marks an IP Tester; any client error tells why not.
    /// </summary>
    public static async Task<IpTesterProbeResult> ProbeAsync(string portName, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var client = new IpTesterClient(new IpTesterConnectionOptions { PortName = portName, Timeout = timeout });
        try
        {
            client.Open();
            await client.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return new IpTesterProbeResult(true, string.Empty);
        }
        catch (IpTesterException ex)
        {
            return new IpTesterProbeResult(false, ex.Message);
        }
    }
}

/// <summary>Outcome of <see cref="IpTesterDiscovery.ProbeAsync(string, TimeSpan, CancellationToken)"/>.</summary>
/// <param name="IsIpTester">Whether the port answered like an IP Tester.</param>
/// <param name="Error">Why not, empty for an IP Tester.</param>
public sealed record IpTesterProbeResult(bool IsIpTester, string Error);
