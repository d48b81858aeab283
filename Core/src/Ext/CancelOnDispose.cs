namespace Core.Ext;

/// <summary>
/// Wraps a cancellation token source and implements IDisposable instead. This allows
/// a cancellation token source to be disposed of in a using clause.
/// </summary>
public sealed class CancelOnDispose(CancellationTokenSource cts) : IDisposable
{
    /// <summary>
    /// The wrapper owns the source and disposes it; Token must not be read afterwards.
    /// </summary>
    private readonly CancellationTokenSource TokenSource = cts;

    public CancelOnDispose()
        : this(new CancellationTokenSource()) { }

    public CancellationToken Token => TokenSource.Token;

    public void Dispose()
    {
        // Cancels first so holders of Token observe cancellation before the source is disposed.
        if (!TokenSource.IsCancellationRequested)
            TokenSource.Cancel();

        TokenSource.Dispose();
    }
}
