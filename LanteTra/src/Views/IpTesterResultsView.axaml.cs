/*
 * Turns the view model's notification and progress events into toast notifications and a
 * cancellable progress dialog. When the DataContext changes, handlers move from the old view model
 * to the new one, so only the current one drives the UI.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using LanteTra.ViewModels;
using LanteTra.Dialogs;
using LanteTra.Services;

namespace LanteTra.Views;

public partial class IpTesterResultsView : ViewBase<IpTesterResultsViewModel>
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handlers can be detached later.
    /// </summary>
    private IpTesterResultsViewModel? viewModel;

    public IpTesterResultsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (viewModel is not null)
        {
            viewModel.NotificationRequested -= OnNotificationRequested;
            viewModel.ProgressRequested -= OnProgressRequested;
        }

        viewModel = DataContext as IpTesterResultsViewModel;
        if (viewModel is null) return;

        viewModel.NotificationRequested += OnNotificationRequested;
        viewModel.ProgressRequested += OnProgressRequested;
    }

    private void OnProgressRequested(object? sender, IpTesterProgressRequest request)
    {
        var dialog = new ProgressDialog(request.Title, "Cancel");
        // Item1 is samples read, Item2 the total: (0, 500) shows "Reading 500 samples...", (120,
        // 500) shows "120 / 500 samples".
        request.ProgressChanged += (_, value) => dialog.ReportProgress(
            value.Item1, value.Item2, value.Item1 == 0 ? $"Reading {value.Item2} samples from the IP-Tester..."
                : $"{value.Item1} / {value.Item2} samples");
        request.Completed += (_, _) => dialog.CompleteDialog();
        // Pressing the dialog's Cancel button fires this token, which calls request.Cancel.
        dialog.CancellationToken.Register(request.Cancel);

        // Posted without awaiting, so the handler returns at once.
        Dispatcher.UIThread.Post(() => _ = dialog.ShowAsync(null));
    }

    private void OnNotificationRequested(object? sender, IpTesterNotification notification)
    {
        // Any unlisted kind falls back to Information.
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
