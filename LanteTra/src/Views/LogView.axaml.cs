/*
 * Keeps a LogView subscribed to its current LogViewModel so that, while auto-scroll is on, each
 * batch of appended entries scrolls the list for the active layout (mobile or desktop) to its last
 * row. The subscription follows DataContext: the constructor and every DataContextChanged call
 * AttachViewModel, which unhooks the previous model before hooking the new one. A copy handler
 * puts the model's built log text on the clipboard and reports the outcome through StatusMessage.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LanteTra.ViewModels;

namespace LanteTra.Views;

/// <summary>
/// Log view. Keeps the displayed log list scrolled to the newest entry while auto-scroll is active.
/// </summary>
public partial class LogView : ViewBase<LogViewModel>
{
    /// <summary>
    /// May stay null if no control with that name is found; OnEntriesAppended repeats the lookup.
    /// </summary>
    private ListBox? logList;
    private ListBox? mobileLogList;
    private LogViewModel? attachedViewModel;

    public LogView()
    {
        InitializeComponent();
        logList = this.FindControl<ListBox>("LogList");
        mobileLogList = this.FindControl<ListBox>("MobileLogList");
        DataContextChanged += OnDataContextChanged;
        // Handles a DataContext that was already set before the handler was registered.
        AttachViewModel(DataContext as LogViewModel);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        AttachViewModel(DataContext as LogViewModel);
    }

    private void AttachViewModel(LogViewModel? viewModel)
    {
        // Same instance, null to null included, returns early so the handler is never subscribed
        // twice.
        if (ReferenceEquals(attachedViewModel, viewModel))
            return;

        // Unhooking the old model stops it from scrolling this view after the DataContext moves
        // on.
        if (attachedViewModel != null)
            attachedViewModel.EntriesAppended -= OnEntriesAppended;

        attachedViewModel = viewModel;

        if (attachedViewModel != null)
            attachedViewModel.EntriesAppended += OnEntriesAppended;
    }

    /// <summary>
    /// Async void handler, so every failure is caught below and shown as a status message instead
    /// of escaping.
    /// </summary>
    private async void OnCopyLogClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LogViewModel viewModel)
            return;

        try
        {
            // Null when the view has no top level or that top level has no clipboard.
            IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null)
            {
                viewModel.StatusMessage = "The clipboard is not available.";
                return;
            }

            string logText = viewModel.BuildLogText();
            // Null or empty text leaves the clipboard unchanged.
            if (string.IsNullOrEmpty(logText))
            {
                viewModel.StatusMessage = "The log is empty, nothing was copied.";
                return;
            }

            await clipboard.SetTextAsync(logText);
            viewModel.StatusMessage = "Log copied to clipboard.";
        }
        catch (Exception ex)
        {
            viewModel.StatusMessage = $"Copying the log failed: {ex.Message}";
        }
    }

    private void OnEntriesAppended(object? sender, EventArgs e)
    {
        LogViewModel? viewModel = attachedViewModel;
        // Follow the live log only while auto-scroll is on.
        if (viewModel == null || !viewModel.AutoScroll || viewModel.Entries.Count == 0)
            return;

        if (logList == null)
            logList = this.FindControl<ListBox>("LogList");
        if (mobileLogList == null)
            mobileLogList = this.FindControl<ListBox>("MobileLogList");

        // The list is chosen when the entries arrive; the posted scroll uses that choice even if
        // the layout changes before it runs.
        ListBox? target = viewModel.IsMobileLayout ? mobileLogList : logList;

        // Deferred to the background priority so the items panel and the scroll viewer have
        // already measured the newly added rows.
        Dispatcher.UIThread.Post(
            () => target?.ScrollIntoView(viewModel.Entries.Count - 1),
            DispatcherPriority.Background);
    }
}
