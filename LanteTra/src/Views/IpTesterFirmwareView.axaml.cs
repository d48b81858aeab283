/*
 * Turns notification requests from the bound view model into on-screen notifications. The
 * constructor builds the layout and watches for data context changes, and each change moves the
 * subscription from the old view model to the new one.
 */
using System;
using Avalonia.Controls;
using LanteTra.Services;
using LanteTra.ViewModels;

namespace LanteTra.Views;

public partial class IpTesterFirmwareView : ViewBase<IpTesterFirmwareViewModel>
{
    private IpTesterFirmwareViewModel? viewModel;

    public IpTesterFirmwareView()
    {
        // The layout is built in code (IpTesterFirmwareView.cs); there is no markup.
        BuildLayout();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the previous view model stops a replaced view model from still raising
        // notifications on this view.
        if (viewModel is not null)
        {
            viewModel.NotificationRequested -= OnNotificationRequested;
        }

        // A context of any other type gives null, so no handler stays attached.
        viewModel = DataContext as IpTesterFirmwareViewModel;

        if (viewModel is not null)
        {
            viewModel.NotificationRequested += OnNotificationRequested;
        }
    }

    private void OnNotificationRequested(object? sender, IpTesterNotification notification)
    {
        // Any kind not listed shows as Information.
        var type = notification.Kind switch
        {
            IpTesterNotificationKind.Success => Avalonia.Controls.Notifications.NotificationType.Success,
            IpTesterNotificationKind.Warning => Avalonia.Controls.Notifications.NotificationType.Warning,
            IpTesterNotificationKind.Error => Avalonia.Controls.Notifications.NotificationType.Error,
            _ => Avalonia.Controls.Notifications.NotificationType.Information
        };

        NotificationService.Shared.Show(this, notification.Title, notification.Message, type);
    }
}
