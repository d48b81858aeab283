/*
 * Shows a dialog resolving to a bool, whose view model gets a callback that closes it with true
 * and raises notifications that are mapped to Avalonia notification types and shown on the dialog.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AvaloniaDialogs.Views;
using LanteTra.Services;
using LanteTra.ViewModels;

namespace LanteTra.Dialogs
{
    public partial class AutoUpdateDialog : BaseDialog<bool>
    {
        private readonly AutoUpdateDialogViewModel viewModel;

        public AutoUpdateDialog()
        {
            this.InitializeComponent();
            // The view model decides when to finish, and calling this lambda closes the dialog
            // with a true result.
            this.viewModel = new AutoUpdateDialogViewModel(() => Close(true));
            this.viewModel.NotificationRequested += this.OnNotificationRequested;
            this.DataContext = this.viewModel;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public static async Task ShowManagementAsync()
        {
            var dialog = new AutoUpdateDialog();
            // The bool result is awaited but discarded, so callers only learn that the dialog has
            // closed.
            await dialog.ShowAsync();
        }

        private void OnNotificationRequested(object sender, NfcNotification notification)
        {
            // Any kind other than Success, Warning or Error maps to Information.
            var type = notification.Kind switch
            {
                NfcNotificationKind.Success => Avalonia.Controls.Notifications.NotificationType.Success,
                NfcNotificationKind.Warning => Avalonia.Controls.Notifications.NotificationType.Warning,
                NfcNotificationKind.Error => Avalonia.Controls.Notifications.NotificationType.Error,
                _ => Avalonia.Controls.Notifications.NotificationType.Information
            };

            NotificationService.Shared.Show(this, notification.Title, notification.Message, type);
        }
    }
}
