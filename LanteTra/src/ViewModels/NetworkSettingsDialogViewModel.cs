using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalraNo.telrebex;
using Avalonia;
using LanteTra.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LanteTra.ViewModels
{
    public sealed partial class NetworkSettingsDialogViewModel : ViewModelBase
    {
        /// <summary>
        ///     True when the dialog is shown in its desktop layout (the inverse of <see cref="IsMobileLayout"/>).
        /// </summary>
        public bool IsDesktopLayout => !IsMobileLayout;

        /// <summary>
        ///     The ToggleButton radio-group name, unique per dialog instance.
        /// </summary>
        public string GroupName { get; } = $"NetworkInterfaces_{Guid.NewGuid():N}";

        /// <summary>
        ///     Available (ArtNet-capable) network interfaces plus a leading "not set" entry. Built once
        ///     in the constructor: the <see cref="IsSelected"/> marks follow it immediately, but the
        ///     network is only disconnected/reconnected when <see cref="ApplyAsync"/> runs.
        /// </summary>
        public ObservableCollection<NetworkInterfaceItemViewModel> Interfaces { get; } = new();

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string statusMessage = string.Empty;

        public bool IsMobileLayout { get; } = FormFactorService.IsMobile;

        public NetworkSettingsDialogViewModel()
        {
            // SelectedInterface is used first and the configured setting only as a fallback, so
            // the marks match the interface in use.
            var configured = ArtNetService.Instance.SelectedInterface ?? ArtNetService.ResolveConfiguredInterface();

            // The "not set" entry always comes first; index 0 is the fallback selection and a
            // count of 1 means no interfaces.
            Interfaces.Add(NetworkInterfaceItemViewModel.CreateNone());
            foreach (var nic in ArtNetService.GetAvailableInterfaces())
            {
                Interfaces.Add(new NetworkInterfaceItemViewModel(nic));
            }

            // Only the "not set" entry is present, so no interface was found.
            if (Interfaces.Count == 1)
            {
                StatusMessage = "No network interfaces available.";
            }

            // Matching goes by name and IP address text, not reference, because the configured
            // interface is a separate object from the listed ones.
            var selected = configured is null
                ? null
                : Interfaces.FirstOrDefault(i => i.Interface is not null
                    && i.Interface.Name == configured.Name
                    && i.IPAddress == configured.IPAddress.ToString());
            (selected ?? Interfaces[0]).IsSelected = true;
        }

        /// <summary>
        ///     Applies the radio selection: reconnects ArtNet to the chosen interface, or clears the
        ///     interface when "not set" is selected.
        ///     Returns false if applying fails, in which case the dialog stays
        ///     open with the error in <see cref="StatusMessage"/>.
        /// </summary>
        public async Task<bool> ApplyAsync()
        {
            // With no selected entry the result is null and the else branch clears the interface,
            // the same as choosing "not set".
            var selected = Interfaces.FirstOrDefault(i => i.IsSelected);
            try
            {
                if (selected?.Interface is not null)
                {
                    await ArtNetService.Instance.SelectInterfaceAsync(selected.Interface, CancellationToken.None);
                }
                else
                {
                    await ArtNetService.Instance.ClearInterfaceAsync(CancellationToken.None);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception message is shown as is, and false keeps the dialog open so the
                // user can pick again.
                StatusMessage = ex.Message;
                return false;
            }
        }
    }
}
