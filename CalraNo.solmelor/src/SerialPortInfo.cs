using System.Globalization;
using System.Text.RegularExpressions;

namespace CalraNo.solmelor;

/// <summary>
/// A serial port with what the operating system tells about the device behind it (empty where it
/// tells nothing).
/// </summary>
/// <param name="PortName">Port name, e.g. <c>COM3</c>.</param>
/// <param name="Label">Friendly name of the device.</param>
/// <param name="Manufacturer">Manufacturer text.</param>
/// <param name="Description">Hardware ID of the device, e.g. <c>USB\VID_0483&amp;PID_0003</c>.</param>
public sealed record SerialPortInfo(string PortName, string Label, string Manufacturer, string Description)
{
    /// <summary>The port name, followed by the label where there is one.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Label) ? PortName : $"{PortName} - {Label}";

    /// <summary>USB vendor ID taken from the hardware ID (<c>VID_xxxx</c>).</summary>
    public ushort? VendorId => ParseId("VID");

    /// <summary>USB product ID taken from the hardware ID (<c>PID_xxxx</c>).</summary>
    public ushort? ProductId => ParseId("PID");

    /// <summary>Whether the name texts call the device an IP Tester.</summary>
    public bool LooksLikeIpTester => $"{Label} {Manufacturer} {Description}".Replace("-", "").Replace(" ", "").Contains("IPTester", StringComparison.OrdinalIgnoreCase);

    private ushort? ParseId(string key)
    {
        Match match = Regex.Match(Description ?? string.Empty, key + "_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        return match.Success ? ushort.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : null;
    }
}
