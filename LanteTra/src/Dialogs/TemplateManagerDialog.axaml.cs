/*
 * Builds a template manager dialog whose result is a DeviceTemplateEntry. A view model is created
 * from the mode, optional product, initial template and preselected id, and receives the dialog's
 * Close method so it can end the dialog itself. Notifications the view model raises are converted
 * to Avalonia notification types and shown through the shared notification service.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;
using LanteTra.UserControls;
using LanteTra.ViewModels;
using System.Net.Http;
using Avalonia.Interactivity;
using AvaloniaDialogs.Views;
using Avalonia.Platform.Storage;
using DialogHostAvalonia;
using System.Text.Json;
using Avalonia.Markup.Xaml;

namespace LanteTra.Dialogs
{
    public partial class TemplateManagerDialog : BaseDialog<DeviceTemplateEntry>
    {
        /// <summary>
        /// Only loads the XAML, so no DataContext is set.
        /// </summary>
        public TemplateManagerDialog()
        {
            InitializeComponent();
        }

        public TemplateManagerDialog(TemplateManagerMode mode, ProductInfo? product = null, DeviceTemplateEntry? initialTemplate = null, string? selectedTemplateId = null)
        {
            InitializeComponent();
            // Close is passed as a callback, letting the view model finish the dialog.
            var viewModel = new TemplateManagerDialogViewModel(
                mode,
                product,
                initialTemplate,
                Close,
                selectedTemplateId);

            viewModel.NotificationRequested += (_, notification) =>
                ShowNotification(notification);

            DataContext = viewModel;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void ShowNotification(NfcNotification notification)
        {
            // Any kind other than Success, Warning or Error falls back to Information.
            var notificationType = notification.Kind switch
            {
                NfcNotificationKind.Success => NotificationType.Success,
                NfcNotificationKind.Warning => NotificationType.Warning,
                NfcNotificationKind.Error => NotificationType.Error,
                _ => NotificationType.Information
            };

            NotificationService.Shared.Show(
                this,
                notification.Title,
                notification.Message,
                notificationType);
        }
    }
}
