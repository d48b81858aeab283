namespace LanteTra.Models.DeviceConfiguration;

/// <summary>
/// A saved configuration for one product: parameter values by parameter name, and per parameter
/// whether applying the template writes it.
/// </summary>
public sealed class DeviceTemplateEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    /// <summary>The product the template belongs to (see TemplateService.GetDeviceKey).</summary>
    public string DeviceKey { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public Dictionary<string, int> ParameterValues { get; set; } = [];

    public Dictionary<string, bool> MarkedForSyncStates { get; set; } = [];
}
