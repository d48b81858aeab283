/*
 * Turns one network interface, or none at all, into an entry for the choice dialog. The public
 * constructor copies the interface's name, address and mask into display strings. CreateNone
 * builds the "Not set" entry, which has a null Interface and an empty IPAddress.
 */
using CalraNo.telrebex;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.ViewModels;

/// <summary>One choice in the network interface dialog; the "not set" entry has no interface.</summary>
public sealed partial class NetworkInterfaceItemViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool isSelected;

    public NetworkInterfaceItemViewModel(NetworkInterface networkInterface)
    {
        Interface = networkInterface;
        Name = networkInterface.Name;
        IPAddress = networkInterface.IPAddress.ToString();
        Description = $"{IPAddress} / {networkInterface.Mask}";
    }

    private NetworkInterfaceItemViewModel()
    {
        Name = "Not set";
        Description = "No Art-Net communication";
    }

    public static NetworkInterfaceItemViewModel CreateNone() => new();

    public NetworkInterface? Interface { get; }

    public string Name { get; }

    public string IPAddress { get; } = string.Empty;

    public string Description { get; }

    /// <summary>
    /// Both constructors set a non-empty Description, and the interface text always contains " / ",
    /// so this is true for every item built here.
    /// </summary>
    public bool HasDescription => !string.IsNullOrEmpty(Description);
}
