using CalraNo.telrebex.RDM;

namespace LanteTra.Services;

/// <summary>Timings and capability rules of the device detail queries and port refreshes.</summary>
public sealed partial class ArtNetService
{
    /// <summary>How long a device that never answered its detail query waits before it is asked again.</summary>
    private static readonly TimeSpan DetailQueryRequeryDelay = TimeSpan.FromSeconds(30);

    /// <summary>Base wait between detail query attempts; attempt n waits n times this.</summary>
    private static readonly TimeSpan DetailQueryRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>Time a device has to answer DEVICE_INFO.</summary>
    private static readonly TimeSpan DeviceInfoRequestTimeout = TimeSpan.FromMilliseconds(1500);

    /// <summary>Pause between the TOD flush and the new TOD request of a port refresh.</summary>
    private static readonly TimeSpan PortRefreshFlushDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>A device supports firmware uploads when it lists all of these parameters.</summary>
    private static readonly RdmParameterId[] RequiredFtcParameters =
    [
        RdmParameterId.FTC_INITIATE,
        RdmParameterId.FTC_TRANSFER_UPLOAD,
        RdmParameterId.FTC_COMMIT
    ];
}
