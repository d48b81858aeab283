/*
 * Turns the view model's notification events into on-screen toasts: on every data context change
 * the view moves its subscription to the new view model, then maps each notification's kind to an
 * Avalonia notification type and shows it through the shared service.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Markup.Xaml;
using LanteTra.Services;
using LanteTra.ViewModels;

namespace LanteTra.Views
{
    public partial class IpTesterLogsView : ViewBase<IpTesterLogsViewModel>
    {
        /// <summary>
        /// Remembers the subscribed instance so the handler can be detached from exactly it later.
        /// </summary>
        private IpTesterLogsViewModel? viewModel;

        public IpTesterLogsView()
        {
            AvaloniaXamlLoader.Load(this);
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(
            object? sender,
            EventArgs e)
        {
            // Detaching first stops a replaced view model from still raising toasts here; a
            // non-matching data context leaves nothing subscribed.
            viewModel?.NotificationRequested -= OnNotificationRequested;
            viewModel = DataContext as IpTesterLogsViewModel;
            viewModel?.NotificationRequested += OnNotificationRequested;
        }

        private void OnNotificationRequested(
            object? sender,
            IpTesterNotification notification)
        {
            // Any kind other than Success, Warning or Error shows as Information.
            NotificationType type = notification.Kind switch
            {
                IpTesterNotificationKind.Success => NotificationType.Success,
                IpTesterNotificationKind.Warning => NotificationType.Warning,
                IpTesterNotificationKind.Error => NotificationType.Error,
                _ => NotificationType.Information
            };

            NotificationService.Shared.Show(this, notification.Title, notification.Message, type);
        }
    }
}
