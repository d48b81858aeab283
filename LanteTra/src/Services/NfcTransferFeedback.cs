using System;
using System.Threading.Tasks;
using CalraNo.zalleria;

namespace LanteTra.Services;

/// <summary>
/// User feedback for NFC transfers.
///
/// On iOS the final message is shown for a moment before the session is finished with
/// <c>LastCommand()</c>.
/// </summary>
public static class NfcTransferFeedback
{
    /// <summary>
    /// Only iOS needs the grace delay; Android finishes immediately.
    /// </summary>
    private const int FinalMessageDelayMs = 800;

    /// <summary>
    /// Errors that presenting the tag again cannot repair. <see cref="ArgumentException"/> in the
    /// NFC service means the header format is not usable.
    /// </summary>
    public static bool IsTerminal(Exception ex) => ex is NfcDataException or ArgumentException;

    public static void ShowProgress(string action, int percent)
    {
        NfcService.Instance.NFCScanMessage = $"{action}... {percent} %";
    }

    public static void ShowInterrupted(string action, int percent)
    {
        NfcService.Instance.NFCScanMessage = $"{action}... {percent} %";
    }

    /// <summary>
    /// Shows the final message first, waits, then finishes the NFC session —
    /// so iOS no longer closes the session too early. The transfer is complete by then, so a tag
    /// that fails to take the last command is only logged.
    /// </summary>
    public static async Task FinishAsync(INFCService tag, string message)
    {
        NfcService.Instance.NFCScanMessage = message;
        // The delay applies on iOS only, so other platforms end the session at once.
        if (OperatingSystem.IsIOS())
        {
            await Task.Delay(FinalMessageDelayMs);
        }

        try
        {
            tag.LastCommand();
        }
        catch (Exception feedback)
        {
            LogService.Instance.Debug("NFC", "Completion feedback to the tag failed: " + feedback.Message);
        }
    }
}
