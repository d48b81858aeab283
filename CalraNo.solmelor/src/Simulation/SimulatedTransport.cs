/*
 * Connects the simulator to the transport interface. Open creates a new SimulatedStream and
 * registers it with the simulator, while Close, Dispose and DiscardInBuffer forward to the current
 * stream. The transport counts as open only while that stream is not closed and the simulator is
 * enabled.
 */
using CalraNo.solmelor.Transport;
using System.IO;

namespace CalraNo.solmelor.Simulation;

/// <summary>
/// Transport implementation that routes protocol traffic to a <see cref="IpTesterSimulator"/> instead of a COM port.
/// </summary>
internal sealed class SimulatedTransport : IIpTesterTransport
{
    private readonly IpTesterSimulator _simulator;
    private SimulatedStream? _stream;

    public SimulatedTransport(IpTesterSimulator simulator)
    {
        _simulator = simulator;
    }

    /// <inheritdoc />
    public bool IsOpen => _stream is { IsClosed: false } && _simulator.Enabled;

    /// <inheritdoc />
    public Stream Stream => _stream ?? throw new InvalidOperationException("The simulated port is not open.");

    /// <inheritdoc />
    public void Open()
    {
        if (!_simulator.Enabled)
        {
            throw new InvalidOperationException("The IP Tester simulator is disabled.");
        }

        // A live stream is kept as it is; a closed one is replaced, not reopened.
        if (IsOpen)
        {
            return;
        }

        _stream = new SimulatedStream(_simulator);
        _simulator.Register(_stream);
    }

    /// <inheritdoc />
    public void DiscardInBuffer() => _stream?.ClearInput();

    /// <inheritdoc />
    public void Close() => _stream?.CloseStream();

    /// <inheritdoc />
    public void Dispose() => Close();
}
