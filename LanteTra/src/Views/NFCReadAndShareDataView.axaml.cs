/*
 * Shows the NFC read-and-share screen and turns its view model's notification events into
 * on-screen notifications. Each time the data context changes, the handler moves from the old view
 * model to the new one, so only the currently bound one can raise notifications. On iOS only, a
 * retry button is made visible that restarts the session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using LanteTra.Services;
using LanteTra.ViewModels;
using System;

namespace LanteTra.Views
{
    public partial class NFCReadAndShareDataView : UserControl
    {
        /// <summary>
        /// Null until a view model of this type becomes the data context; it is kept so the handler
        /// can be detached later.
        /// </summary>
        private NFCReadAndShareDataViewModel? viewModel;

        public NFCReadAndShareDataView()
        {
            AvaloniaXamlLoader.Load(this);
            DataContextChanged += OnDataContextChanged;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            if (!OperatingSystem.IsIOS())
                return;
            var retryButton = this.FindControl<Button>("btnRetry");
            if (retryButton == null)
                return;
            retryButton.IsVisible = true;
            // The lambda reads the field at click time, so it uses whichever view model is bound
            // then and does nothing while none is.
            retryButton.Click += (_, _) => viewModel?.StartSession();
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Detaching from the previous view model first stops it from showing notifications
            // after the view is rebound.
            if (viewModel != null)
                viewModel.NotificationRequested -= OnNotificationRequested;
            viewModel = DataContext as NFCReadAndShareDataViewModel;
            if (viewModel != null)
                viewModel.NotificationRequested += OnNotificationRequested;
        }

        private void OnNotificationRequested(object? sender, NfcNotification notification)
        {
            // Any kind other than these three maps to Information.
            var type = notification.Kind switch
            {
                NfcNotificationKind.Success => NotificationType.Success,
                NfcNotificationKind.Warning => NotificationType.Warning,
                NfcNotificationKind.Error => NotificationType.Error,
                _ => NotificationType.Information
            };
            NotificationService.Shared.Show(this, notification.Title, notification.Message, type);
        }
    }
}
