namespace CalraNo.telrebex.RDM;

/// <summary>
/// Provides unique transaction numbers for RDM requests.
/// </summary>
public static class RdmTransactionCounter
{
    /// <summary>
    /// Starts at -1 so the first Increment returns 0.
    /// </summary>
    private static int _transactionNumber = -1;

    /// <summary>
    /// Gets the next transaction number (0-255, wrapping).
    /// Thread-safe.
    /// </summary>
    public static byte Next()
        => (byte)System.Threading.Interlocked.Increment(ref _transactionNumber);
}
