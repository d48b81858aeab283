using System;
using LanteTra.Services;
using LanteTra.ViewModels.Devices;

namespace LanteTra.ViewModels;

public sealed class MainViewModelDesktop : MainViewModel
{
    public MainViewModelDesktop(DevicesViewModel devicesPage)
    {
        ArgumentNullException.ThrowIfNull(devicesPage);

        RegisterPage(devicesPage);
        RegisterPage(new IpTesterViewModel(), isVisible: false);
        // Starts the shared tester service when the desktop shell is built, even though its page
        // is registered hidden.
        LanteTra.Services.IpTesterService.Instance.Start();
        RegisterPage(new SettingsViewModel());
        RegisterPage(new LogViewModel());
        RegisterPage(new AboutViewModel());
        // Hidden pages stay registered so they can be reached by navigation key without a menu
        // entry.
        RegisterPage(new DebugViewModel(), isVisible: false);
    }
}
