/*
 * Listens for notification requests from whichever NFCConfigAndTemplatesViewModel is the current
 * DataContext and shows each one as a toast, moving the subscription whenever the DataContext
 * changes.
 */
using System;
using Avalonia.Controls;
using LanteTra.ViewModels;

namespace LanteTra.Views
{
    public partial class NFCConfigAndTemplatesView : UserControl
    {
        /// <summary>
        /// The view model that currently has the handler attached, kept so the handler can be
        /// detached later.
        /// </summary>
        private NFCConfigAndTemplatesViewModel? viewModel;

        public NFCConfigAndTemplatesView()
        {
            this.InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Detach from the previous view model first; otherwise a replaced view model would
            // still post toasts through this view.
            if (viewModel != null)
            {
                viewModel.NotificationRequested -= OnNotificationRequested;
            }

            // A DataContext of any other type, or null, leaves nothing subscribed.
            viewModel = DataContext as NFCConfigAndTemplatesViewModel;

            if (viewModel != null)
            {
                viewModel.NotificationRequested += OnNotificationRequested;
            }
        }

        private void OnNotificationRequested(object? sender, NfcNotification notification)
        {
            // Any kind not listed, including future ones, is shown as Information.
            var type = notification.Kind switch
            {
                NfcNotificationKind.Success => Avalonia.Controls.Notifications.NotificationType.Success,
                NfcNotificationKind.Warning => Avalonia.Controls.Notifications.NotificationType.Warning,
                NfcNotificationKind.Error => Avalonia.Controls.Notifications.NotificationType.Error,
                _ => Avalonia.Controls.Notifications.NotificationType.Information
            };

            LanteTra.Services.NotificationService.Shared.Show(this, notification.Title, notification.Message, type);
        }
    }
}
