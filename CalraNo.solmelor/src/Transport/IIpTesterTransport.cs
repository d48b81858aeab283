namespace CalraNo.solmelor.Transport;

/// <summary>
/// Minimal byte transport required by the IP Tester protocol.
/// </summary>
public interface IIpTesterTransport : IDisposable
{
    public bool IsOpen { get; }
    /// <summary>
    /// Frames are read and written through this stream.
    /// </summary>
    public Stream Stream { get; }

    public void Open();
    /// <summary>
    /// Drops bytes already received, so stale data is not read as the next reply.
    /// </summary>
    public void DiscardInBuffer();
    public void Close();
}
