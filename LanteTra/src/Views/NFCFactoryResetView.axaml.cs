/*
 * Shows the notifications of the NFC factory reset view model as Avalonia toasts, re-subscribing
 * whenever the DataContext changes, and on iOS reveals a retry button that restarts the view
 * model's session.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using LanteTra.Services;
using LanteTra.ViewModels;

namespace LanteTra.Views;

public partial class NFCFactoryResetView : UserControl
{
    private NFCFactoryResetViewModel? viewModel;
    public NFCFactoryResetView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Only on iOS is the retry button made visible and wired; if no control named btnRetry is
        // found, nothing is attached.
        if (OperatingSystem.IsIOS())
        {
            var button = this.FindControl<Button>("btnRetry");
            if (button is not null)
            {
                button.IsVisible = true;

                button.Click += (_, _) =>
                {
                    viewModel?.StartSession();
                };
            }
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the previous view model first stops it from raising notifications into
        // this view after a DataContext swap.
        if (viewModel is not null)
            viewModel.NotificationRequested -= OnNotificationRequested;

        // Any other DataContext type yields null, leaving no subscription.
        viewModel = DataContext as NFCFactoryResetViewModel;

        if (viewModel is not null)
            viewModel.NotificationRequested += OnNotificationRequested;
    }

    private void OnNotificationRequested(object? sender, NfcNotification notification)
    {
        // Any kind not listed falls back to Information.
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
