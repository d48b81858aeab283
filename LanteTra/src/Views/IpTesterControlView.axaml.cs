/*
 * Avalonia view for the IP-Tester control that builds the item panels and templates of its steps
 * list and preset groups in code, then follows DataContext changes. On each change it detaches
 * from the previous view model's notification and progress events and attaches to the new one, so
 * only the current view model drives toasts and progress dialogs.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using LanteTra.Dialogs;
using LanteTra.Services;
using LanteTra.ViewModels;
using System;

namespace LanteTra.Views;

public partial class IpTesterControlView : ViewBase<IpTesterControlViewModel>
{
    /// <summary>
    /// View model whose events are currently subscribed, kept so they can be detached later; null
    /// when DataContext is another type.
    /// </summary>
    private IpTesterControlViewModel? viewModel;

    public IpTesterControlView()
    {
        InitializeComponent();
        // The step and parameter templates are built in code (IpTesterControlView.cs and .GroupTemplates).
        StepsList.ItemsPanel = CreateStepsPanel();
        StepsList.ItemTemplate = CreateStepTemplate();
        PresetGroups.ItemsPanel = GroupsPanelTemplate;
        PresetGroups.ItemTemplate = GroupTemplate;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (viewModel is not null)
        {
            viewModel.NotificationRequested -= OnNotificationRequested;
            viewModel.ProgressRequested -= OnProgressRequested;
        }

        viewModel = DataContext as IpTesterControlViewModel;

        if (viewModel is not null)
        {
            viewModel.NotificationRequested += OnNotificationRequested;
            viewModel.ProgressRequested += OnProgressRequested;
        }
    }

    private void OnProgressRequested(object? sender, IpTesterProgressRequest request)
    {
        var dialog = new ProgressDialog(request.Title, "Cancel", true);

        // Item1 is samples read and Item2 the total: (0, 500) shows "Reading 500 samples...",
        // (120, 500) shows "120 / 500 samples".
        request.ProgressChanged += (_, value) => dialog.ReportProgress(
            value.Item1,
            value.Item2,
            value.Item1 == 0 ? $"Reading {value.Item2} samples from the IP-Tester..." : $"{value.Item1} / {value.Item2} samples");

        request.Completed += (_, _) => dialog.CompleteDialog();

        // Cancelling the dialog cancels the request.
        dialog.CancellationToken.Register(request.Cancel);

        // Showing is posted to the UI thread rather than awaited, so the handler returns at once.
        Dispatcher.UIThread.Post(() => dialog.ShowAsync(null));
    }

    private void OnNotificationRequested(object? sender, IpTesterNotification notification)
    {
        // Unrecognised kinds fall back to Information.
        var type = notification.Kind switch
        {
            IpTesterNotificationKind.Success => NotificationType.Success,
            IpTesterNotificationKind.Warning => NotificationType.Warning,
            IpTesterNotificationKind.Error => NotificationType.Error,
            _ => NotificationType.Information
        };

        NotificationService.Shared.Show(
            this,
            notification.Title,
            notification.Message,
            type);
    }
}
