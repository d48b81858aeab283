namespace CalraNo.telrebex;

/// <summary>
/// An output port of a node, discovered from an ArtPollReply.
/// </summary>
public readonly record struct ArtNetOutputPort(int PortIndex, ArtNetPortAddress Address)
{
    /// <summary>
    /// The one based port number, the index is zero based.
    /// </summary>
    public int PortNumber => PortIndex + 1;

    public override string ToString() => $"Port {PortNumber} ({Address})";
}
