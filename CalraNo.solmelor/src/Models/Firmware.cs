/*
 * Byte-valued firmware update states, error codes and apply modes, and an unnumbered phase enum.
 * ApplyAndRestart has the same value as ActivateImmediately. In the phase enum, OpeningSession
 * equals Starting and Verifying equals Finishing.
 */
namespace CalraNo.solmelor.Models;

public enum FirmwareUpdateStatus : byte
{
    Idle = 1,
    Preparing = 2,
    Receiving = 3,
    Verifying = 4,
    ReadyToApply = 5,
    Applying = 6,
    Completed = 7,
    Failed = 8,
    Aborted = 9
}

public enum FirmwareUpdateError : byte
{
    None = 0,
    Busy = 1,
    InvalidSession = 2,
    InvalidOffset = 3,
    ChunkCrcError = 4,
    ImageCrcError = 5,
    StorageError = 6,
    UnsupportedImage = 7,
    VerificationFailed = 8,
    InternalError = 9
}

public enum FirmwareApplyMode : byte
{
    StagedOnly = 1,
    ActivateImmediately = 2,
    ApplyAndRestart = ActivateImmediately
}

public enum FirmwareUpdatePhase
{
    Starting,
    Transferring,
    Finishing,
    Completed,
    Aborting,
    Aborted,
    OpeningSession = Starting,
    Verifying = Finishing
}
