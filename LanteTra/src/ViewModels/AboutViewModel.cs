/*
 * Backs the About page by exposing the assembly version and three async commands. One opens the
 * data-protection web page through the shared URI launcher, and one shows the EULA dialog
 * read-only. The third asks for a code and navigates to the Debug page only when the trimmed entry
 * equals a fixed constant.
 */
using LanteTra.Dialogs;
using LanteTra.Services;
using LanteTra.UI.Pages;
using CommunityToolkit.Mvvm.Input;
using System;

namespace LanteTra.ViewModels
{
    public class AboutViewModel : PageViewModelBase
    {

        private const string DebugAccessCode = "61267";

        public string AppVersion
            => typeof(AboutViewModel).Assembly.GetName().Version?.ToString(3) ?? "-.-.-";

        public IAsyncRelayCommand OpenDataProtectionCommand { get; }
        public IAsyncRelayCommand ShowEulaCommand { get; }
        public IAsyncRelayCommand ShowDebugCommand { get; }
        public AboutViewModel()
        {
            Title = "About";
            NavKey = "About";

            OpenDataProtectionCommand = new AsyncRelayCommand(() => { return UriLauncherService.Shared.OpenAsync("https://www.lighting-vendor.example/en/Data-protection/", null); });
            ShowEulaCommand = new AsyncRelayCommand(async () =>
            {
                EULADialog dlg = new EULADialog(EULAWindowMode.ViewOnly);
                await dlg.ShowAsync(null);
            });
            ShowDebugCommand = new AsyncRelayCommand(async () =>
            {
                var editStringDlg = new EditStringDialog(string.Empty, "Enter code");
                var result = await editStringDlg.ShowAsync(null);
                if (result.HasValue)
                {
                    // A cancelled dialog has no value, and a wrong or null entry does nothing and
                    // shows no message.
                    if (result.Value?.Trim() == DebugAccessCode)
                    {
                        NavigationService.Shared.RequestNavigation("Debug");
                    }
                }
            });
        }
    }
}
