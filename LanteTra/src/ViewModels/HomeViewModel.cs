using CommunityToolkit.Mvvm.Input;
using LanteTra.Services;
using LanteTra.UI.Pages;

namespace LanteTra.ViewModels;

/// <summary>The mobile start page: one tile per job, each opening its page.</summary>
public sealed class HomeViewModel : PageViewModelBase
{
    public HomeViewModel()
    {
        Title = "Home";
        NavKey = "Home";
        // Each string is a navigation key handed to the shared navigation service. It has to match
        // the key of the target page.
        ShowRDMConfigCommand = Navigate("Devices");
        ShowNFCConfigTemplatesCommand = Navigate("NFC_Config_and_Templates");
        ShowNFCReadCommand = Navigate("NFC_Read_and_Share_Data");
        ShowNFCFactoryResetCommand = Navigate("NFC_Factory_reset");
    }

    public IRelayCommand ShowRDMConfigCommand { get; }

    public IRelayCommand ShowNFCConfigTemplatesCommand { get; }

    public IRelayCommand ShowNFCReadCommand { get; }

    public IRelayCommand ShowNFCFactoryResetCommand { get; }

    private static IRelayCommand Navigate(string navKey) => new RelayCommand(() => NavigationService.Shared.RequestNavigation(navKey));
}
