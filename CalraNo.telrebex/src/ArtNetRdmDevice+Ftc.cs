/*
 * Holds the types that describe an upload (a final result, progress snapshots and tuning options)
 * and a throttle that limits how many uploads run at once. The limits apply per port and in total.
 * A caller awaits FtcUploadThrottle.AcquireAsync for a lease, runs its upload, then disposes the
 * lease to free both slots. Per-port semaphores are kept in a shared dictionary for the life of
 * the throttle.
 */
using System.Collections.Concurrent;
using CalraNo.telrebex.RDM;
using CalraNo.telrebex.RDM.Ftc;

namespace CalraNo.telrebex;

public sealed class FtcUploadResult
{
    public string Message { get; init; } = string.Empty;

    public required RdmUid Uid { get; init; }

    public required byte SessionId { get; init; }

    public required bool Success { get; init; }

    public required FtcUploadState FinalState { get; init; }

    public required long BytesTransferred { get; init; }

    public required long TotalBytes { get; init; }

    public required TimeSpan Duration { get; init; }

    public FtcResponseStatus? LastResponseStatus { get; init; }

    public ushort? CalculatedFileCrc { get; init; }

    public RdmUid? ExpectedUid { get; init; }

    public TimeSpan CommitTime { get; init; }

    public override string ToString()
    {
        // Session id is shown as two uppercase hex digits and duration as seconds with two
        // decimals.
        string header = $"{Uid} [0x{SessionId:X2}] {(Success ? "OK" : "FAILED")} {FinalState} {BytesTransferred}/{TotalBytes} bytes in {Duration.TotalSeconds:F2} s";

        // The message is appended after " - " only when it is non-empty, so a plain result prints
        // the header alone.
        return string.IsNullOrEmpty(Message) ? header : $"{header} - {Message}";
    }
}

/// <summary>
/// One snapshot of an upload, reported whenever its state or progress changes.
/// </summary>
public sealed class FtcUploadProgress
{
    public RdmUid Uid { get; init; }

    public byte SessionId { get; init; }

    public byte FileId { get; init; }

    public FtcUploadState State { get; init; }

    public long BytesTransferred { get; init; }

    public long TotalBytes { get; init; }

    public TimeSpan Elapsed { get; init; }

    public FtcResponseStatus? LastResponseStatus { get; init; }

    public int RetryCount { get; init; }

    public string Message { get; init; } = string.Empty;

    public bool IsQueued => State == FtcUploadState.Queued;

    /// <summary>
    /// Queued and every other state not listed here count as unfinished.
    /// </summary>
    public bool IsFinished => State is FtcUploadState.Completed or FtcUploadState.Failed or FtcUploadState.Cancelled;

    /// <summary>
    /// 0 to 100; 0 while TotalBytes is 0.
    /// </summary>
    public double PercentComplete => TotalBytes > 0 ? 100.0 * BytesTransferred / TotalBytes : 0;
}

public sealed class FtcUploadOptions
{
    public byte? SessionId { get; init; }

    public byte FileId { get; init; } = 1;

    public bool Commit { get; init; } = true;

    public FtcTransferFlags TransferFlags { get; init; }

    public bool CancelBeforeInitiate { get; init; } = true;

    public TimeSpan DelayAfterCancel { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan DelayAfterInitiate { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan MaxCommitWait { get; init; } = TimeSpan.FromMinutes(2);

    public TimeSpan MaxInitialDelay { get; init; } = TimeSpan.FromSeconds(20);

    public TimeSpan MaxInProgressDelay { get; init; } = TimeSpan.FromSeconds(30);

    public int MaxBlockRetries { get; init; } = 3;

    public int MaxInitiateRetries { get; init; } = 3;

    public int MaxOffsetResyncAttempts { get; init; } = 3;

    public int MaxTotalOffsetResyncs { get; init; } = 20;

    public int MaxOffsetErrorRecoveries { get; init; } = 20;

    public bool WaitForCommitTime { get; init; }

    public bool UseMaxInterPacketDelay { get; init; }

    public TimeSpan AdditionalInterPacketDelay { get; init; } = TimeSpan.Zero;

    public int OverwriteInterPacketDelay { get; init; } = -1;
}

internal sealed class FtcUploadThrottle
{
    private readonly SemaphoreSlim _totalSlots;
    /// <summary>
    /// One semaphore per distinct node IP and port address, created on first acquire and never
    /// removed.
    /// </summary>
    private readonly ConcurrentDictionary<PortKey, SemaphoreSlim> _portSlots = new();
    private readonly int _maxUpdatesPerPort;

    public FtcUploadThrottle(int maxUpdatesPerPort, int maxUpdatesTotal)
    {
        // A limit below 1 would create a semaphore with zero capacity that no caller could ever
        // enter.
        if (maxUpdatesPerPort < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxUpdatesPerPort), "At least one concurrent update per port is required.");
        }

        if (maxUpdatesTotal < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxUpdatesTotal), "At least one concurrent update in total is required.");
        }

        _maxUpdatesPerPort = maxUpdatesPerPort;
        _totalSlots = new SemaphoreSlim(maxUpdatesTotal, maxUpdatesTotal);
    }

    public async Task<Lease> AcquireAsync(ArtNetRdmDevice device, CancellationToken cancellationToken)
    {
        PortKey portKey = PortKey.FromDevice(device);
        // Under a race the factory may run more than once, but ConcurrentDictionary stores and
        // returns a single semaphore per key.
        SemaphoreSlim portSlots = _portSlots.GetOrAdd(portKey, _ => new SemaphoreSlim(_maxUpdatesPerPort, _maxUpdatesPerPort));

        // Every caller takes the port slot first and the global slot second, so the two are always
        // taken in the same order.
        await portSlots.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await _totalSlots.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // If the global wait throws, for example on cancellation, the port slot is given back
            // so it is not lost.
            portSlots.Release();
            throw;
        }

        return new Lease(this, portSlots);
    }

    private void Release(SemaphoreSlim portSlots)
    {
        _totalSlots.Release();
        portSlots.Release();
    }

    internal readonly struct Lease(FtcUploadThrottle throttle, SemaphoreSlim portSlots) : IDisposable
    {
        /// <summary>
        /// Frees both the global and the port slot, so each acquired lease should be disposed
        /// exactly once.
        /// </summary>
        public void Dispose() => throttle.Release(portSlots);
    }

    private readonly record struct PortKey(string NodeIP, ushort PortAddress)
    {
        /// <summary>
        /// A device with a null NodeIP is keyed under IPAddress.None, so all such devices on the
        /// same port address share one per-port limit.
        /// </summary>
        public static PortKey FromDevice(ArtNetRdmDevice device) => new((device.NodeIP ?? System.Net.IPAddress.None).ToString(), device.PortAddress.Combined);
    }
}
