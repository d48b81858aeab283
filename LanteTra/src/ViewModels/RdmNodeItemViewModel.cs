using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteTra.Services;

namespace LanteTra.ViewModels;

/// <summary>
/// One output port of an Art-Net node in the device tree, with the devices found behind it. A node
/// built from a device alone (its port not reported) has no port and cannot be refreshed.
/// </summary>
public sealed partial class RdmNodeItemViewModel : ViewModelBase
{
    private ArtNetPortSnapshot? port;

    [ObservableProperty]
    private string nodeName;

    [ObservableProperty]
    private bool isRowSelected;

    public RdmNodeItemViewModel(string nodeKey, string addressKey, string displayName)
    {
        NodeKey = nodeKey;
        AddressKey = addressKey;
        nodeName = displayName;
    }

    /// <summary>Raised before a port refresh drops the devices, so the owner can forget them.</summary>
    public event EventHandler? RefreshStarting;

    public string NodeKey { get; }

    /// <summary>Node address and universe; devices attach to the node by this key.</summary>
    public string AddressKey { get; }

    public ObservableCollection<RdmDeviceItemViewModel> Devices { get; } = [];

    /// <summary>What the node reported about itself, for the properties panel.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Properties { get; private set; } = [];

    public void Attach(RdmDeviceItemViewModel device)
    {
        if (!Devices.Contains(device))
        {
            Devices.Add(device);
        }
    }

    public void Detach(RdmDeviceItemViewModel device) => Devices.Remove(device);

    public void UpdatePort(ArtNetPortSnapshot snapshot)
    {
        port = snapshot;
        NodeName = snapshot.DisplayName;
        Properties = BuildProperties(snapshot);
        OnPropertyChanged(nameof(Properties));
        RefreshCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Drops the port's devices and has the node report its device table again.</summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        if (port is not { } target)
        {
            return;
        }

        RefreshStarting?.Invoke(this, EventArgs.Empty);
        await ArtNetService.Instance.RefreshPortAsync(target);
    }

    private bool CanRefresh() => port is not null;

    private static IReadOnlyList<KeyValuePair<string, string>> BuildProperties(ArtNetPortSnapshot port)
    {
        var properties = new List<KeyValuePair<string, string>>();
        void Add(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                properties.Add(new(name, value));
            }
        }

        Add("Short Name", port.ShortName);
        Add("Long Name", port.LongName);
        Add("IP Address", port.NodeIP?.ToString());
        Add("MAC Address", port.MacAddress);
        Add("Port", port.PortNumber.ToString(CultureInfo.InvariantCulture));
        Add("Port Address", $"{port.Net}:{port.SubNet}:{port.UniverseIndex} ({port.Universe})");
        Add("Bind IP", port.BindIP?.ToString());
        Add("Bind Index", port.BindIndex.ToString(CultureInfo.InvariantCulture));
        Add("Firmware Version", $"0x{port.FirmwareVersion:X4}");
        Add("OEM Code", $"0x{port.OemCode:X4}");
        Add("ESTA Manufacturer", $"0x{port.ManufacturerCode:X4}");
        Add("Ports", port.NodePortCount.ToString(CultureInfo.InvariantCulture));
        Add("Last Seen", port.LastSeen?.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        return properties;
    }
}
