using System.IO.Ports;

namespace CalraNo.solmelor.Transport;

/// <summary>
/// IP Tester transport over a serial port: 8 data bits, no parity, 1 stop bit. A read that gets no
/// byte within the polling read timeout throws <see cref="TimeoutException"/>.
/// </summary>
public sealed class SerialPortTransport(IpTesterConnectionOptions options) : IIpTesterTransport
{
    private readonly SerialPort _port = new(options.PortName, options.BaudRate, Parity.None, 8, StopBits.One)
    {
        ReadTimeout = IpTesterClient.PollingReadTimeoutMs,
    };

    public bool IsOpen => _port.IsOpen;

    public Stream Stream => _port.BaseStream;

    public void Open() => _port.Open();

    public void DiscardInBuffer() => _port.DiscardInBuffer();

    public void Close() => _port.Close();

    public void Dispose() => _port.Dispose();
}
