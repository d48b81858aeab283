/*
 * Reads the IP-Tester's error log into an observable list and lets the operator delete single
 * entries or clear the whole log. Activation fires ReloadAsync, which cancels any earlier load,
 * checks the session, reads the entry count and hands off to LoadEntriesAsync, which fetches the
 * entries one at a time. The field _loadCancellation holds the source of the one running load, so
 * a new reload or leaving the section stops the old one. IsConnected, IsLoading and Entries
 * together drive the HasEntries and HasNoEntries flags, which must be re-raised by hand after the
 * list changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

using CalraNo.solmelor.Models;

using Avalonia.Threading;

using LanteTra.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>Observable wrapper around one IP-Tester error log entry.</summary>
public sealed partial class IpTesterLogEntry(ushort id, DeviceErrorEntry entry) : ObservableObject
{
    public DeviceErrorEntry Entry
    {
        get;
    } = entry;

    /// <summary>
    /// Id is settable because DeleteAsync renumbers the entries that follow a deleted one; each
    /// change also raises NumberText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumberText))]
    private ushort id = id;

    /// <summary>The visible list position, which is what "Delete" uses.</summary>
    public string NumberText => (Id + 1).ToString();

    public string CodeText => EnumDescriptions.Describe(Entry.Code);
    public string TimestampText => Entry.TimestampSeconds + " s";
    public string SessionText => Entry.SessionId.ToString();
    public string DescriptionText => Entry.Description;
}

/// <summary>
/// IP-Tester section that reads, reviews and clears the device's error log.
/// </summary>
public sealed partial class IpTesterLogsViewModel : IpTesterSectionViewModel
{
    private const string LogSource = "IPTester";

    private CancellationTokenSource? _loadCancellation;

    public override string Title => "Logs";

    public override string IconPath => "/Assets/Gfx/Icon_Logs_Interaction.svg";

    public override string Description
        => "Review the error log of the IP-Tester to diagnose failed tests or hardware problems.";

    public event EventHandler<IpTesterNotification>? NotificationRequested;

    public ObservableCollection<IpTesterLogEntry> Entries { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoEntries))]
    [NotifyPropertyChangedFor(nameof(HasEntries))]
    private bool isLoading;

    [ObservableProperty]
    private string loadingText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoEntries))]
    [NotifyPropertyChangedFor(nameof(HasEntries))]
    private bool isConnected;

    /// <summary>
    /// Changes to Entries.Count raise nothing on their own, so every path that changes the list
    /// calls NotifyListChanged. Both flags are false while disconnected or loading, so neither the
    /// list nor the empty message shows.
    /// </summary>
    public bool HasNoEntries => IsConnected && !IsLoading && Entries.Count == 0;
    public bool HasEntries   => IsConnected && !IsLoading && Entries.Count > 0;

    /// <summary>
    /// The returned task is discarded, so activation does not wait for the load.
    /// </summary>
    public override void OnActivated() => _ = ReloadAsync();

    /// <summary>Cancels a load that is still running when the section is left.</summary>
    public override void OnDeactivated() => CancelLoad();

    [RelayCommand]
    private async Task ReloadAsync()
    {
        CancelLoad();

        // When there is no session this returns before clearing Entries, so older entries stay in
        // the collection but HasEntries hides them.
        IsConnected = IpTesterService.Instance.IsSessionOpen;

        if (!IsConnected)
        {
            return;
        }

        Entries.Clear();
        NotifyListChanged();

        IsLoading   = true;
        LoadingText = "Reading the error log...";

        // CancelLoad has already emptied the field, so this source becomes the only live one and
        // is what a later reload or deactivation cancels.
        var cancellationSource = new CancellationTokenSource();
        CancellationToken loadToken = cancellationSource.Token;
        _loadCancellation = cancellationSource;

        // An empty log ends the load here; a reload started while the count is read cancels this one.
        ushort count = await IpTesterService.Instance.ExecuteAsync(
            static (device, cancellationToken)
                => device.GetErrorCountAsync(cancellationToken)).ConfigureAwait(true);

        // A cancelled load returns without touching IsLoading, because the reload that replaced it
        // has set it again.
        if (loadToken.IsCancellationRequested)
        {
            return;
        }

        if (count is 0)
        {
            IsLoading = false;
            LoadingText = string.Empty;
            NotifyListChanged();
            return;
        }

        await LoadEntriesAsync(count, loadToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the entries opened by a single <see cref="ReloadAsync"/> call.
    /// </summary>
    private async Task LoadEntriesAsync(ushort count, CancellationToken cancellationToken)
    {
        try
        {
            // Device entries are read by index from 0 to count - 1, and cancellation is checked
            // before each read.
            for (ushort id = 0; id < count; id++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                LoadingText = $"Loading log entry {id + 1} / {count}...";

                // The for-loop variable is shared by every iteration, so each lambda captures its
                // own copy of the index.
                ushort errorId = id;

                // Passes null as the result to use on failure; a null entry is skipped, so the
                // list can have gaps and hold fewer entries than count.
                DeviceErrorEntry? entry = await IpTesterService.Instance.ExecuteAsync(
                    (device, token) => WrapAsync(device.GetErrorAsync(errorId, token)),
                    null,
                    cancellationToken)
                    .ConfigureAwait(true);

                if (entry is not null)
                {
                    Entries.Add(new IpTesterLogEntry(errorId, entry));
                }
            }

            // For example, if one of five reads returns null, this logs "Loaded 4 of 5".
            LogService.Instance.Info(LogSource, $"Loaded {Entries.Count} of {count} log entries from the device.");
        }
        catch (OperationCanceledException)
        {
            // Leaving the section; the next activation starts a fresh load.
        }
        finally
        {
            // Only the active load owns the busy state; a cancelled load leaves it
            // to the reload that replaced it.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsLoading   = false;
                LoadingText = string.Empty;
                NotifyListChanged();
            }
        }
    }

    private void CancelLoad()
    {
        // Taking the source out of the field atomically means each source is cancelled and
        // disposed only once, even if two callers overlap.
        CancellationTokenSource? previous = Interlocked.Exchange(ref _loadCancellation, null);
        previous?.Cancel();
        previous?.Dispose();
    }

    [RelayCommand]
    private async Task DeleteAsync(IpTesterLogEntry? entry)
    {
        if (entry is null)
        {
            return;
        }

        // entry.Id is the entry's current index on the device, kept in step by the renumbering
        // below.
        var status = await IpTesterService.Instance.ExecuteAsync(
            (device, token) => device.DeleteErrorAsync(entry.Id, token),
            ReceiveStatus.Timeout).ConfigureAwait(true);

        if (status != ReceiveStatus.Ok)
        {
            LogService.Instance.Warning(LogSource, $"Deleting log entry {entry.Id} failed with {status}.");
            Notify("Logs", "The log entry could not be deleted.", IpTesterNotificationKind.Error);

            return;
        }

        // IndexOf runs before Remove, so position is the removed slot; entries from there on move
        // up one place and their Id drops by one.
        int position = Entries.IndexOf(entry);
        Entries.Remove(entry);

        // The device re-numbers the entries that follow, so the displayed numbers follow.
        for (int index = position; index < Entries.Count; index++)
        {
            // Example: the Ids are 0, 1, 2, 3 and Id 1 is deleted at position 1; the remaining 2
            // and 3 become 1 and 2, so NumberText shows 1, 2, 3.
            Entries[index].Id = (ushort)(Entries[index].Id - 1);
        }

        NotifyListChanged();
        // position is the zero-based slot in the list, not the one-based number shown to the
        // operator.
        LogService.Instance.Info(LogSource, $"Deleted log entry {position} from the device.");
    }

    [RelayCommand]
    private async Task ClearAllAsync()
    {
        var status = await IpTesterService.Instance.ExecuteAsync(
            static (device, cancellationToken) =>
                device.ClearErrorsAsync(cancellationToken),
            ReceiveStatus.Timeout).ConfigureAwait(true);

        if (status != ReceiveStatus.Ok)
        {
            LogService.Instance.Warning(LogSource, $"Clearing the error log failed with {status}.");
            Notify("Logs", "The error log could not be cleared.", IpTesterNotificationKind.Error);

            return;
        }

        // The local list is emptied only after the device reports Ok, so a failed clear leaves the
        // shown entries as they are.
        Entries.Clear();
        NotifyListChanged();
        LogService.Instance.Info(LogSource, "Cleared the error log on the device.");
        Notify("Logs", "The error log was cleared.", IpTesterNotificationKind.Success);
    }

    private void NotifyListChanged()
    {
        OnPropertyChanged(nameof(HasNoEntries));
        OnPropertyChanged(nameof(HasEntries));
    }

    private void Notify(string title, string message, IpTesterNotificationKind kind)
    {
        // Posting to the UI thread means subscribers always run there, whatever thread the caller
        // resumed on.
        Dispatcher.UIThread.Post(() => NotificationRequested?.Invoke(this, new IpTesterNotification(title, message, kind)));
    }

    /// <summary>
    /// Awaits the device task with ConfigureAwait(false) and completes with the same result, so the
    /// continuation does not return to the captured context.
    /// </summary>
    private static async Task<T?> WrapAsync<T>(Task<T?> task) where T : class
        => await task.ConfigureAwait(false);
}
