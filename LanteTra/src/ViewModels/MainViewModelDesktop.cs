/*
 * Registers the desktop pages in order, starting with the injected devices page; the IP tester and
 * debug pages are registered but kept out of the menu.
 */
using System;
using LanteTra.Services;

namespace LanteTra.ViewModels;

public sealed class MainViewModelDesktop : MainViewModel
{
    public MainViewModelDesktop(DevicesViewModel devicesPage)
    {
        ArgumentNullException.ThrowIfNull(devicesPage);

        RegisterPage(devicesPage);
        RegisterPage(new IpTesterViewModel(), includeInMenu: false);
        // Starts the shared IP tester service as part of construction.
        LanteTra.Services.IpTesterService.Instance.Start();
        RegisterPage(new SettingsViewModel());
        RegisterPage(new LogViewModel());
        RegisterPage(new AboutViewModel());
        RegisterPage(new DebugViewModel(), includeInMenu: false);
    }
}
