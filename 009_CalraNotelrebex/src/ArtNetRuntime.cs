using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM.Ftc;

namespace CalraNo.telrebex;

public enum ArtNetLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}

/// <summary>
/// Contract for operations run by the runtime: start, periodic tick, packet handling, then stop.
/// </summary>
public interface IArtNetOperation
{
    ValueTask StartAsync(ArtNetRuntime runtime, CancellationToken cancellationToken);
    ValueTask StopAsync(CancellationToken cancellationToken);
    ValueTask TickAsync(ArtNetRuntime runtime, CancellationToken cancellationToken);
    /// <summary>
    /// Receives every parsed packet together with its sender endpoint.
    /// </summary>
    ValueTask HandlePacketAsync(ArtNetRuntime runtime, ArtNetPacket packet, IPEndPoint remoteEndPoint, CancellationToken cancellationToken);
}
