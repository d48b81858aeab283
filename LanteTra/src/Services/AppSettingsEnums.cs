using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteTra.Services;

/// <summary>
/// Default-valued member is Bundled, so an unset setting resolves to the bundled source.
/// </summary>
public enum IpTesterOfficialSource
{
    Bundled,
    Cloud
}

public enum FeedbackSound
{
    Tick,
    Success,
    Error
}

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}

/// <summary>
/// None is the default value, so a check that never ran reads as None rather than UpToDate.
/// </summary>
public enum FirmwareUpdateState
{
    None,
    // Not known (no check ran) and not available (nothing in the catalogue) show like None.
    Unknown = None,
    NotAvailable = None,
    UpToDate,
    UpdateAvailable,
    Critical
}
