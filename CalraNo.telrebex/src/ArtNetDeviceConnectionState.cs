using CalraNo.telrebex.RDM;

namespace CalraNo.telrebex;

/// <param name="Uid">UID of the device whose connection state changed.</param>
/// <param name="IsOnline">
/// Whether the device answered the most recent ping. <see langword="false" /> once the configured
/// number of consecutive pings went unanswered; <see langword="true" /> again as soon as the
/// device answers one.
/// </param>
/// <param name="ConsecutiveFailures">Number of consecutive unanswered pings, as of the most recent one.</param>
public sealed record ArtNetDeviceConnectionState(
    RdmUid Uid,
    bool IsOnline,
    int ConsecutiveFailures
);
