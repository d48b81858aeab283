using CalraNo.solmelor.Protocol;

namespace CalraNo.solmelor;

/// <summary>
/// A frame sent or received by the client, with its raw bytes; <see cref="Frame"/> is null when the
/// bytes do not parse.
/// </summary>
public sealed class FrameTraceEventArgs(FrameDirection direction, byte[] rawBytes, IpTesterFrame? frame) : EventArgs
{
    public FrameDirection Direction { get; } = direction;

    public byte[] RawBytes { get; } = rawBytes;

    public IpTesterFrame? Frame { get; } = frame;
}
