/*
 * Hosts a dialog whose result type is a device template entry, backed by a view model built from a
 * device configuration. The view model receives the dialog's Close method so it can end the dialog
 * itself, and its notification events are shown through the shared notification service.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AvaloniaDialogs.Views;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;
using LanteTra.ViewModels;

namespace LanteTra.Dialogs;

public partial class TemplateDialog : BaseDialog<DeviceTemplateEntry>
{
    private TemplateDialogViewModel? viewModel;

    public TemplateDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before the view model becomes
    /// the DataContext.
    /// </summary>
    public TemplateDialog(DeviceConfiguration configuration)
        : this()
    {
        viewModel = new TemplateDialogViewModel(configuration, Close);
        viewModel.NotificationRequested += OnNotificationRequested;
        DataContext = viewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnNotificationRequested(object? sender, NfcNotification notification)
    {
        // Any kind other than Success, Warning or Error is shown as Information.
        var type = notification.Kind switch
        {
            NfcNotificationKind.Success => Avalonia.Controls.Notifications.NotificationType.Success,
            NfcNotificationKind.Warning => Avalonia.Controls.Notifications.NotificationType.Warning,
            NfcNotificationKind.Error => Avalonia.Controls.Notifications.NotificationType.Error,
            _ => Avalonia.Controls.Notifications.NotificationType.Information,
        };

        NotificationService.Shared.Show(this, notification.Title, notification.Message, type);
    }
}
