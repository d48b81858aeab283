using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CalraNo.solmelor.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteTra.Dialogs;
using LanteTra.Services;
using LanteTra.UserControls;

namespace LanteTra.ViewModels;

/// <summary>
/// The results stored on the IP-Tester: a filtered list with the pass rate, and the measurement of
/// the selected result. Downloaded measurements are kept for this run of the app, so a result
/// opens at once the next time.
/// </summary>
public sealed partial class IpTesterResultsViewModel : IpTesterSectionViewModel
{
    private const string LogSource = "IPTester";
    /// <summary>
    /// Samples carry pressure in pascal and are shown in millibar, e.g. 2500 Pa shows as 25 mBar.
    /// </summary>
    private const float PascalPerMillibar = 100f;
    private const string NoValue = "–";

    /// <summary>Downloaded samples by slot and result info; a slot holding another result misses.</summary>
    private readonly Dictionary<IpTesterResultKey, IReadOnlyList<MeasurementSample>> samplesCache = new();
    private readonly List<IpTesterResultEntry> results = [];
    private CancellationTokenSource? loadCancellation;

    public override string Title => "Results";

    public override string IconPath => "/Assets/Gfx/Icon_Checkmark.svg";

    public override string Description => "Browse the test results stored on the IP-Tester, check the pass rate and view the measured curves.";

    public event EventHandler<IpTesterNotification>? NotificationRequested;
    public event EventHandler<IpTesterProgressRequest>? ProgressRequested;

    public IReadOnlyList<IpTesterResultFilterOption> FilterOptions { get; } =
    [
        new("All", null),
        new("Passed", TestResult.NotLeaky),
        new("Failed", TestResult.Leaky),
        new("Timeout", TestResult.Timeout)
    ];

    public ObservableCollection<IpTesterResultEntry> FilteredResults { get; } = [];

    [ObservableProperty]
    private IpTesterResultFilterOption selectedFilter;

    [ObservableProperty]
    private IpTesterResultEntry? selectedResult;

    [ObservableProperty]
    private bool isConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLoadMeasurement))]
    private bool isLoading;

    [ObservableProperty]
    private string loadingText = string.Empty;

    [ObservableProperty]
    private double loadProgress;

    [ObservableProperty]
    private IReadOnlyList<PlotSeries> plotSeries = [];

    [ObservableProperty]
    private IReadOnlyList<IpTesterValueTile> selectedValueTiles = [];

    public IpTesterResultsViewModel()
    {
        selectedFilter = FilterOptions[0];
    }

    public int StoredResultCount => results.Count;
    public int PassedCount => Count(TestResult.NotLeaky);
    public int FailedCount => Count(TestResult.Leaky);
    public int TimeoutCount => Count(TestResult.Timeout);

    /// <summary>Passed share of the loaded results, e.g. 3 of 4 gives "75"; "–" without results.</summary>
    public string PassRate
    {
        get
        {
            // The pass rate divides by the results whose info has arrived, not by all slots.
            // Placeholders still being read therefore do not lower the rate.
            var loaded = results.Count(entry => entry.Info is not null);
            return loaded == 0 ? NoValue : $"{PassedCount * 100.0 / loaded:0}";
        }
    }

    /// <summary>
    /// This stays false while loading, so the empty text does not appear before the first count
    /// arrives.
    /// </summary>
    public bool ShowNoResults => IsConnected && !IsLoading && results.Count == 0;
    public bool ShowNoFilterMatches => results.Count > 0 && FilteredResults.Count == 0;

    public bool HasSelectedResult => SelectedResult?.Info is not null;
    public IBrush SelectedResultBrush => SelectedResult?.BadgeBrush ?? IpTesterPalette.Offline;
    public string SelectedResultText => SelectedResult?.BadgeText ?? NoValue;
    public string SelectedResultName => SelectedResult?.NameText ?? string.Empty;
    public string SelectedResultStatus => SelectedResult?.Info is { } info ? IpTesterResultFormat.Caption(info.Result) : string.Empty;
    public string SelectedResultChip => SelectedResult?.ModeText ?? string.Empty;

    /// <summary>Results are named "yyyy_MM_dd_…" when started from the app; other names give "–".</summary>
    public string SelectedResultDate =>
        SelectedResult?.Info?.Name is { Length: >= 10 } name
        && DateTime.TryParseExact(name[..10], "yyyy_MM_dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("d", CultureInfo.CurrentCulture)
            : NoValue;

    public bool CanLoadMeasurement => SelectedResult is { IsMeasurementPending: true } && !IsLoading;

    public string PlotEmptyText => SelectedResult switch
    {
        null => "Select a result to show its measurement.",
        { Info: null } => "The result is being read.",
        { IsMeasurementPending: true } => string.Empty,
        _ => "The result has no samples."
    };

    public override void OnActivated() => _ = ReloadAsync();

    public override void OnDeactivated() => loadCancellation?.Cancel();

    [RelayCommand]
    private async Task ReloadAsync()
    {
        // The new source is stored before anything is awaited. The finally of an older, cancelled
        // load then sees that it no longer owns the state.
        loadCancellation?.Cancel();
        var cancellation = loadCancellation = new CancellationTokenSource();
        var token = cancellation.Token;

        IsConnected = IpTesterService.Instance.IsSessionOpen;
        results.Clear();
        SelectedResult = null;
        if (!IsConnected)
        {
            RefreshList();
            return;
        }

        IsLoading = true;
        LoadProgress = 0;
        LoadingText = "Reading the results...";
        RefreshList();
        try
        {
            // The count is a byte, so slot ids run from 0 to count − 1 and each fits in a byte.
            var count = await IpTesterService.Instance.ExecuteAsync((device, ct) => device.GetResultCountAsync(ct), (byte)0, token).ConfigureAwait(true);
            // Placeholders first, so the list shows its size while the infos arrive.
            for (var id = 0; id < count; id++)
                results.Add(new IpTesterResultEntry((byte)id));
            RefreshList();

            for (var index = 0; index < results.Count; index++)
            {
                var entry = results[index];
                LoadingText = $"Reading result {index + 1} / {results.Count}...";
                // If the info comes back null, the entry stays a placeholder. It is then left out
                // of the counts and the pass rate, and hidden by any filter other than All.
                entry.Info = await IpTesterService.Instance.ExecuteAsync(
                    async (device, ct) => (TestResultInfo?)await device.GetResultInfoAsync(entry.Id, ct).ConfigureAwait(false), null, token).ConfigureAwait(true);
                // A measurement cached by an earlier load counts as downloaded only when both the
                // slot and the info match.
                entry.IsDownloaded = samplesCache.ContainsKey(new IpTesterResultKey(entry.Id, entry.Info));
                LoadProgress = (index + 1) / (double)results.Count;
                RefreshList();
            }

            LogService.Instance.Info(LogSource, $"Loaded {results.Count} results from the device.");
        }
        catch (OperationCanceledException)
        {
            // Left the section or reloaded; the newer load owns the state.
        }
        finally
        {
            // Only the load that still owns loadCancellation resets the loading state. A
            // superseded load leaves that to the newer one.
            if (ReferenceEquals(loadCancellation, cancellation))
            {
                IsLoading = false;
                LoadingText = string.Empty;
                RefreshList();
            }
        }
    }

    [RelayCommand]
    private async Task DeleteResultAsync(IpTesterResultEntry? entry)
    {
        // Refused while loading, because the delete renumbers slots that a running read or
        // download addresses by id.
        if (entry is null || IsLoading)
            return;

        var dialog = new IpTesterPresetConfirmDialog("Delete this result from the IP-Tester?",
            "The result and its measurement are removed from the IP-Tester.", [entry.NameText], "Delete", destructive: true);
        if (await dialog.ShowAsync().ConfigureAwait(true) is not { HasValue: true, Value: true })
            return;

        var id = entry.Id;
        // Any status other than Ok leaves the list and the cache untouched. Timeout is what the
        // call yields when the command cannot run.
        var status = await IpTesterService.Instance.ExecuteAsync((device, ct) => device.DeleteResultAsync(id, ct), ReceiveStatus.Timeout).ConfigureAwait(true);
        if (status != ReceiveStatus.Ok)
        {
            Notify("Results", "The result could not be deleted.", IpTesterNotificationKind.Error);
            return;
        }

        // The device moves the results above the deleted one down by one slot; the cached
        // measurements move with them.
        results.Remove(entry);
        samplesCache.Remove(new IpTesterResultKey(id, entry.Info));
        // Ascending order moves each cached entry into a key that was just freed. For example,
        // deleting slot 2 of 0..4 moves 3 to 2, then 4 to 3.
        foreach (var later in results.Where(other => other.Id > id).OrderBy(other => other.Id))
        {
            if (samplesCache.Remove(new IpTesterResultKey(later.Id, later.Info), out var samples))
                samplesCache[new IpTesterResultKey((byte)(later.Id - 1), later.Info)] = samples;
            later.Id--;
        }

        if (ReferenceEquals(SelectedResult, entry))
            SelectedResult = null;
        RefreshList();
        Notify("Results", $"'{entry.NameText}' was deleted.", IpTesterNotificationKind.Success);
    }

    [RelayCommand]
    private async Task LoadMeasurementAsync()
    {
        if (SelectedResult is not { Info: { } info } entry || !CanLoadMeasurement)
            return;

        var request = new IpTesterProgressRequest("Loading measurement...");
        ProgressRequested?.Invoke(this, request);
        IsLoading = true;
        try
        {
            var samples = await IpTesterService.Instance.DownloadResultSamplesAsync(
                entry.Id, info.TotalSampleCount, request.Progress, request.CancellationToken).ConfigureAwait(true);
            // A partial download (connection lost) is shown but not kept.
            if (samples.Count == info.TotalSampleCount)
            {
                samplesCache[new IpTesterResultKey(entry.Id, info)] = samples;
                entry.IsDownloaded = true;
            }

            // The user may pick another result during the download. The curve is only drawn if
            // this entry is still selected; the cache is filled either way.
            if (ReferenceEquals(SelectedResult, entry))
                ShowMeasurement(entry, samples);
        }
        catch (OperationCanceledException)
        {
            LogService.Instance.Info(LogSource, $"The download of result {entry.Id} was cancelled.");
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, $"The measurement of result {entry.Id} could not be read.", ex);
            Notify("Results", "The measurement could not be read from the IP-Tester.", IpTesterNotificationKind.Error);
        }
        finally
        {
            request.Complete();
            IsLoading = false;
            OnPropertyChanged(nameof(PlotEmptyText));
        }
    }

    partial void OnSelectedFilterChanged(IpTesterResultFilterOption value) => RefreshList();

    partial void OnSelectedResultChanged(IpTesterResultEntry? value)
    {
        // With no selection, or with an info not yet read, the lookup result is dropped and no
        // curve is drawn.
        samplesCache.TryGetValue(new IpTesterResultKey(value?.Id ?? 0, value?.Info), out var samples);
        ShowMeasurement(value, value?.Info is null ? null : samples);
        // These properties are all computed from SelectedResult, so their changes are raised here
        // by hand.
        foreach (var name in new[]
        {
            nameof(HasSelectedResult), nameof(SelectedResultBrush), nameof(SelectedResultText), nameof(SelectedResultName),
            nameof(SelectedResultStatus), nameof(SelectedResultChip), nameof(SelectedResultDate), nameof(CanLoadMeasurement),
            nameof(PlotEmptyText)
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>Draws the samples and fills the tiles; without samples only the sample count is shown.</summary>
    private void ShowMeasurement(IpTesterResultEntry? entry, IReadOnlyList<MeasurementSample>? samples)
    {
        var tiles = new List<IpTesterValueTile>();
        if (entry?.Info is { } info)
            tiles.Add(new IpTesterValueTile("Samples", info.TotalSampleCount.ToString(CultureInfo.CurrentCulture), string.Empty));

        if (entry?.Info is { } result && samples is { Count: > 0 })
        {
            var pressures = samples.Select(sample => sample.PressurePa / PascalPerMillibar).ToList();
            // Duration is the time of the last sample.
            tiles.Add(new IpTesterValueTile("Duration", $"{samples[^1].TimeSeconds:0.#}", "s"));
            // Peak is the sample farthest from zero and keeps its sign. For example, values 3 and
            // −8 give −8, so a vacuum test shows a negative peak.
            tiles.Add(new IpTesterValueTile("Peak", $"{pressures.MaxBy(value => Math.Abs(value)):0.#}", "mBar"));
            tiles.Add(new IpTesterValueTile("End", $"{pressures[^1]:0.#}", "mBar"));
            PlotSeries =
            [
                new PlotSeries(result.Name, samples.Select(sample => new Avalonia.Point(sample.TimeSeconds, sample.PressurePa / PascalPerMillibar)).ToArray(),
                    IpTesterPalette.ForResult(result.Result)) { StrokeThickness = 2, FillOpacity = 0.3 }
            ];
        }
        else
        {
            PlotSeries = [];
        }

        SelectedValueTiles = tiles;
    }

    private void RefreshList()
    {
        var filter = SelectedFilter.Result;
        var selected = SelectedResult;
        FilteredResults.Clear();
        // Newest first: the device numbers its results in the order they were stored.
        foreach (var entry in results.OrderByDescending(entry => entry.Id))
        {
            // With a filter set, entries whose info is still missing are hidden.
            if (filter is null || entry.Info?.Result == filter)
                FilteredResults.Add(entry);
        }

        // Clearing the list drops the selection of the bound list box; it is put back when still listed.
        SelectedResult = selected is not null && FilteredResults.Contains(selected) ? selected : null;

        // These values are computed from results, so they are raised after every change to the
        // list.
        foreach (var name in new[]
        {
            nameof(StoredResultCount), nameof(PassedCount), nameof(FailedCount), nameof(TimeoutCount), nameof(PassRate),
            nameof(ShowNoResults), nameof(ShowNoFilterMatches)
        })
        {
            OnPropertyChanged(name);
        }
    }

    private int Count(TestResult result) => results.Count(entry => entry.Info?.Result == result);

    private void Notify(string title, string message, IpTesterNotificationKind kind) =>
        NotificationRequested?.Invoke(this, new IpTesterNotification(title, message, kind));
}
