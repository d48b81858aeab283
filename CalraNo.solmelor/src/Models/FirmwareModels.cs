namespace CalraNo.solmelor.Models;

#if FIRMWARE_STAGE_PHASES // Another version of FirmwareUpdatePhase (Models/Firmware.cs holds the one the client reports); left out of the build.
/// <summary>Identifies the stage of a typed firmware update.</summary>
public enum FirmwareUpdatePhase
{
    /// <summary>The device is updating itself before the runtime image.</summary>
    UpdatingBootloader,

    /// <summary>The application image is being uploaded.</summary>
    TransferringImage,

    /// <summary>The completed image is being verified by the device.</summary>
    VerifyingImage,

    /// <summary>The verified image is being committed for runtime execution.</summary>
    CommittingImage,

    /// <summary>The firmware update completed.</summary>
    Completed,
}
#endif

/// <summary>Describes a byte-transfer progress notification.</summary>
/// <param name="Transferred">The number of bytes transferred so far.</param>
/// <param name="Total">The total number of bytes to transfer.</param>
public readonly record struct TransferProgress(long Transferred, long Total)
{
    /// <summary>Gets the inclusive completion percentage for this progress notification.</summary>
    public double Percentage => Total > 0
        ? Transferred * 100.0 / Total
        : 0.0;
}

/// <summary>Describes a typed firmware update progress notification.</summary>
/// <param name="Phase">The current update phase.</param>
/// <param name="Transferred">The number of bytes transferred so far.</param>
/// <param name="Total">The total number of bytes to transfer in the current phase.</param>
public readonly record struct FirmwareUpdateProgress(
    FirmwareUpdatePhase Phase,
    long Transferred,
    long Total
)
{
    /// <summary>Gets the inclusive completion percentage for this progress notification.</summary>
    public double Percentage => Total > 0
        ? Transferred * 100.0 / Total
        : 0.0;
}

/// <summary>Represents the outcome of a device-local firmware receive command.</summary>
/// <param name="Status">The transport-level response status.</param>
/// <param name="SessionId">The Pilot-assigned transfer session.</param>
/// <param name="AcceptedChunkSize">The first receive block size the device can accept.</param>
public sealed record FirmwareUpdateSession(
    ReceiveStatus Status,
    byte SessionId,
    ushort AcceptedChunkSize
);

/// <summary>Represents a transport-level acknowledgement for a typed firmware chunk.</summary>
/// <param name="Status">The transport-level response status.</param>
/// <param name="SessionId">The acknowledged Pilot-assigned transfer session.</param>
/// <param name="NextExpectedOffset">The next byte offset the device expects.</param>
/// <param name="AcceptedChunkLength">The next receive block size the device can accept.</param>
public sealed record FirmwareChunkAcknowledgement(
    ReceiveStatus Status,
    byte SessionId,
    uint NextExpectedOffset,
    ushort AcceptedChunkLength
);

/// <summary>Represents typed firmware update state without parsing transport frames.</summary>
/// <param name="Status">The current device operation state.</param>
/// <param name="SessionId">The Pilot-assigned transfer session, when applicable.</param>
/// <param name="AcceptedChunkSize">The maximum chunk payload accepted for the session.</param>
/// <param name="ReceivedBytes">The number of receive-area bytes retained by the device.</param>
/// <param name="ImageSize">The declared target image byte count.</param>
/// <param name="NextExpectedOffset">The next expected image byte offset.</param>
/// <param name="Error">The most recent typed update failure.</param>
public sealed record FirmwareUpdateStatusInfo(
    FirmwareUpdateStatus Status,
    byte SessionId,
    ushort AcceptedChunkSize,
    uint ReceivedBytes,
    uint ImageSize,
    uint NextExpectedOffset,
    FirmwareUpdateError Error
);

/// <summary>Represents the typed outcome of a firmware update control command.</summary>
/// <param name="Status">The transport-level response status reported by the device.</param>
/// <param name="UpdateStatus">The current device firmware update state.</param>
/// <param name="Error">The most recent typed update failure.</param>
public sealed record FirmwareUpdateResult(
    ReceiveStatus Status,
    FirmwareUpdateStatus UpdateStatus,
    FirmwareUpdateError Error
);
