/*
 * Shows the process-wide log in a bounded, UI-bound list. The constructor loads the current
 * snapshot and then subscribes to the log service. After that, entries from any thread go into a
 * concurrent queue, and a 200 ms dispatcher timer moves them into Entries on the UI thread. Saving
 * and sending build their text from the service snapshot rather than from Entries. Status and busy
 * state are reported through observable properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteTra.Dialogs;
using LanteTra.Services;
using LanteTra.UI.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>
/// Debug page showing the rolling application log. Entries arrive from arbitrary threads and are
/// pushed into the UI collection on a periodic timer to avoid flooding the UI thread.
/// </summary>
public sealed partial class LogViewModel : PageViewModelBase
{
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Upper bound for Entries; older entries are trimmed from the front in Flush.
    /// </summary>
    private const int MaxVisibleEntries = 20000;

    private readonly DispatcherTimer flushTimer;
    private readonly ConcurrentQueue<LogEntry> pending = new();

    [ObservableProperty]
    private bool autoScroll = true;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isSending;

    [ObservableProperty]
    private bool isMobileLayout = FormFactorService.IsMobile;

    public ObservableCollection<LogEntry> Entries { get; } = [];

    public LogViewModel()
    {
        Title = "Log";
        NavKey = "Log";

        foreach (LogEntry entry in LogService.Instance.GetSnapshot())
            Entries.Add(entry);

        LogService.Instance.EntryAdded += OnEntryAdded;
        LogService.Instance.Cleared += OnCleared;
        FormFactorService.IsMobileChanged += OnIsMobileChanged;

        flushTimer = new DispatcherTimer { Interval = FlushInterval };
        // DispatcherTimer ticks on the UI thread, which makes it safe for Flush to change the
        // bound collection.
        flushTimer.Tick += (_, _) => Flush();
        flushTimer.Start();
    }

    /// <summary>Raised after new entries have been appended; the view uses it to scroll to the end.</summary>
    public event EventHandler? EntriesAppended;

    [RelayCommand]
    private void Clear()
    {
        // The visible list is emptied in OnCleared when the service raises Cleared, not here.
        LogService.Instance.Clear();
        StatusMessage = string.Empty;
    }

    public string BuildLogText()
    {
        var builder = new StringBuilder();
        // Reads the service snapshot, so entries still waiting in the queue are included.
        foreach (LogEntry entry in LogService.Instance.GetSnapshot())
            builder.AppendLine(entry.ToLine());

        return builder.ToString();
    }

    [RelayCommand]
    private async Task SaveToFileAsync()
    {
        try
        {
            string suggestedName = $"LanteTra_Log_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
            // A null result ends the method with no status change, which covers a dismissed
            // dialog.
            IStorageFile? file = await FileDialogService.Shared.SaveFileAsync(
                null,
                "Save log to file",
                suggestedName,
                ["txt"]);

            if (file is null)
                return;

            // The writer is disposed before the stream, so its buffered text is flushed into the
            // stream before the stream closes.
            await using Stream stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream, Encoding.UTF8);
            await writer.WriteAsync(BuildLogText());
            StatusMessage = $"Log saved to {file.Name}.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Saving the log failed: {exception.Message}";
        }
    }

    [RelayCommand]
    private async Task SendToBackendAsync()
    {
        // IsSending blocks a second send while one is running, and the finally block always resets
        // it.
        if (IsSending)
            return;

        IsSending = true;

        try
        {
            var builder = new StringBuilder();
            foreach (LogEntry entry in LogService.Instance.GetSnapshot())
                builder.AppendLine(entry.ToLine());

            if (builder.Length == 0)
            {
                StatusMessage = "The log is empty, nothing was sent.";
                return;
            }

            string logFileName = $"LanteTra_Log_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
            var variables = new System.Collections.Generic.Dictionary<string, string>
            {
                ["LogFileName"] = logFileName,
                ["LogFileContent"] = builder.ToString(),
            };

            StatusMessage = "Sending log to backend...";
            await WebServiceClient.Instance.SendToInboxAsync(
                    "LANTETRA_ERROR_LOG_FILE",
                    variables);

            StatusMessage = $"Log '{logFileName}' sent to backend.";
        }
        catch (Exception exception)
        {
            // The failure is logged, which adds a new entry to this same log.
            LogService.Instance.Error("Log", "Sending the log to the backend failed.", exception);
            StatusMessage = $"Failed to send log: {exception.Message}";
        }
        finally
        {
            IsSending = false;
        }
    }

    private void OnIsMobileChanged(object? sender, bool value)
    {
        // The form factor event may arrive on another thread, so the property is set on the UI
        // thread.
        Dispatcher.UIThread.Post(() => IsMobileLayout = value);
    }

    // Called from whatever thread logged the entry; just queue it for the UI timer.
    private void OnEntryAdded(object? sender, LogEntry entry) => pending.Enqueue(entry);

    private void OnCleared(object? sender, EventArgs e)
    {
        // Dropping queued entries stops lines logged before the clear from showing up again on the
        // next tick.
        while (pending.TryDequeue(out _))
        {
        }

        Dispatcher.UIThread.Post(Entries.Clear);
    }

    private void Flush()
    {
        bool appended = false;
        while (pending.TryDequeue(out LogEntry? entry))
        {
            Entries.Add(entry);
            appended = true;
        }

        if (!appended)
            return;

        // Example: after a flush leaves 20005 entries, the five oldest are removed.
        while (Entries.Count > MaxVisibleEntries)
            Entries.RemoveAt(0);

        // Raised only when something was added, so an idle tick does not scroll the view.
        EntriesAppended?.Invoke(this, EventArgs.Empty);
    }
}
