using System;

namespace CalraNo.telrebex.RDM.Ftc;

/// <summary>FTC limits.</summary>
public static class FtcConstants
{
    /// <summary>No File ID offered/matched.</summary>
    public const byte NoFileIdOffered = 0x00;

    /// <summary>Minimum allowed File ID.</summary>
    public const byte MinFileId = 0x01;

    /// <summary>Maximum allowed File ID.</summary>
    public const byte MaxFileId = 0xFE;

    /// <summary>Multiple File IDs are supported.</summary>
    public const byte MultipleFileId = 0xFF;

    /// <summary>No Session ID offered/matched.</summary>
    public const byte NoSessionIdOffered = 0x00;

    /// <summary>Minimum allowed Session ID.</summary>
    public const byte MinSessionId = 0x01;

    /// <summary>Maximum allowed Session ID.</summary>
    public const byte MaxSessionId = 0xFE;

    /// <summary>Session ID 255 means "all Session IDs".</summary>
    public const byte SessionIdAll = 0xFF;

    /// <summary>FTC version supported by this implementation.</summary>
    public const ushort FtcVersion = 0x0003;

    /// <summary>Length of the file preview section in FTC_INITIATE_GET_RESPONSE.</summary>
    public const int InitiateFilePreviewLength = 16;

    /// <summary>Maximum File/Patch Block Data in transfer blocks.</summary>
    public const int MaxTransferBlockSize = 224;
}

/// <summary>FTC response status codes.</summary>
public enum FtcResponseStatus : byte
{
    /// <summary>
    /// Values 14 and 15 are unassigned and UnresolvedError is 127. StatusOk is zero, so an unset
    /// status reads as success.
    /// </summary>
    StatusOk = 0,
    Ok = StatusOk,
    InitOkUpload = 1,
    InitOkDownload = 2,
    InProgress = 3,
    TransferComplete = 4,
    ModalError = 5,
    SwitchToBootloader = 6,
    SessionIdMismatch = 7,
    UnsupportedFileId = 8,
    FileNotCompatible = 9,
    FileNotAvailable = 10,
    PacketCrcError = 11,
    FileCrcError = 12,
    ValidationError = 13,
    E137LockActive = 16,
    OtherLockActive = 17,
    WriteProtect = 18,
    InvalidDirection = 19,
    OffsetError = 20,
    FileSizeError = 21,
    FtcVersionError = 22,
    FileCrcNotSupported = 23,
    DownloadKeyRequired = 24,
    DownloadFileCrc = 25,
    DownloadCommandError = 26,
    UnresolvedError = 127
}

/// <summary>FTC upload state machine states.</summary>
public enum FtcUploadState
{
    /// <summary>
    /// The states have no explicit values: Pending is 0 and Cancelled is 11. Inserting a member
    /// renumbers those after it, so do not persist or transmit the integer.
    /// </summary>
    Pending,
    Queued,
    Cancelling,
    Initiating,
    WaitingInitialDelay,
    Transferring,
    Validating,
    Committing,
    WaitingCommitTime,
    Completed,
    Failed,
    Cancelled,

    // The names the app uses, joined to the states above.
    WaitingValidationDelay = Validating,
    FlashingCompleted = Completed,
    Preparing = Pending,
    RequestingSession = Initiating,
    SessionOpened = WaitingInitialDelay,
    Erasing = WaitingInitialDelay,
    Verifying = Validating,
    Finalizing = Committing,
    Installing = WaitingCommitTime
}

/// <summary>FTC transfer flags.</summary>
[Flags]
public enum FtcTransferFlags : ushort
{
    /// <summary>
    /// TestMode | Download is 0x0003. HasFlag(None) is always true, so test for no flags by
    /// comparing with None.
    /// </summary>
    None = 0,
    TestMode = 1 << 0,
    Download = 1 << 1,
    /// <summary>
    /// Host-side only: masked out before the flags go on the wire.
    /// </summary>
    Synchronous = 1 << 15
}
