using System;

namespace LanteTra.Services;

/// <summary>
/// The NFC data of a fixture does not describe valid equipment data.
///
/// Thrown by <see cref="NfcResumableRead"/> when the header is invalid or the areas point outside
/// the NFC memory. <see cref="NfcTransferFeedback.IsTerminal"/> treats this exception type as terminal in
/// contrast to transient hardware problems — re-presenting the same tag cannot repair it.
/// </summary>
public sealed class NfcDataException : Exception
{
    /// <summary>
    /// The inner exception is kept so the original parse error stays visible in logs.
    /// </summary>
    public NfcDataException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
