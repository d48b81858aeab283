/*
 * Registers the mobile pages in order: home, devices, three NFC pages, settings, log and about,
 * plus a debug page kept out of the menu.
 */
using System;
using LanteTra.Services;

namespace LanteTra.ViewModels;

public sealed class MainViewModelMobile : MainViewModel
{
    /// <summary>
    /// Creates its own devices page and passes it to the main constructor.
    /// </summary>
    public MainViewModelMobile() : this(new DevicesViewModel()) { }

    public MainViewModelMobile(DevicesViewModel devicesPage)
    {
        ArgumentNullException.ThrowIfNull(devicesPage);

        RegisterPage(new HomeViewModel());
        RegisterPage(devicesPage);
        RegisterPage(new NFCConfigAndTemplatesViewModel());
        RegisterPage(new NFCReadAndShareDataViewModel());
        RegisterPage(new NFCFactoryResetViewModel());
        RegisterPage(new SettingsViewModel());
        RegisterPage(new LogViewModel());
        RegisterPage(new AboutViewModel());
        RegisterPage(new DebugViewModel(), includeInMenu: false);
    }

}
