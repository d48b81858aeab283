/*
 * Gives every hook a no-op default that returns a completed ValueTask, so a subclass overrides
 * only the start, stop, tick or packet handling it needs.
 */
using CalraNo.telrebex.ArtNet;
using System.Net;

namespace CalraNo.telrebex;

public abstract class ArtNetOperation : IArtNetOperation
{
    public virtual ValueTask StartAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
    {
        return ValueTask.CompletedTask;
    }

    public virtual ValueTask StopAsync(CancellationToken cancellationToken)
    {
        return ValueTask.CompletedTask;
    }

    public virtual ValueTask TickAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
    {
        return ValueTask.CompletedTask;
    }

    public virtual ValueTask HandlePacketAsync(ArtNetRuntime runtime, ArtNetPacket packet,
        IPEndPoint remoteEndPoint, CancellationToken cancellationToken)
    {
        return ValueTask.CompletedTask;
    }
}
