using CalraNo.telrebex.RDM.Ftc;

namespace LanteTra.ViewModels;

/// <summary>The words a device row shows for an upload state.</summary>
public static class FtcUploadStateText
{
    /// <summary>
    /// States not listed here show their enum name, so a new state still gets some text.
    /// </summary>
    public static string Describe(FtcUploadState state) => state switch
    {
        FtcUploadState.Pending => "Pending",
        FtcUploadState.Queued => "Queued",
        FtcUploadState.Cancelling => "Cancelling",
        FtcUploadState.Initiating => "Starting",
        FtcUploadState.WaitingInitialDelay => "Preparing",
        FtcUploadState.Transferring => "Uploading",
        FtcUploadState.Validating => "Verifying",
        FtcUploadState.Committing => "Finalizing",
        FtcUploadState.WaitingCommitTime => "Installing",
        FtcUploadState.Completed => "Completed",
        FtcUploadState.Failed => "Failed",
        FtcUploadState.Cancelled => "Cancelled",
        _ => state.ToString()
    };
}
