/*
 * Holds one result row that starts with only an id and later receives its info and download state,
 * showing placeholder texts until the info arrives. Each stored field raises change notifications
 * for every derived text or flag that reads it, so bound views refresh whenever id, info or
 * download state changes.
 */
using CalraNo.solmelor.Models;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.ViewModels;

/// <summary>Observable row model for both loading and completed iP.Tester results.</summary>
public sealed partial class IpTesterResultEntry : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumberText))]
    [NotifyPropertyChangedFor(nameof(NameText))]
    [NotifyPropertyChangedFor(nameof(SubtitleText))]
    private byte id;

    /// <summary>
    /// A null info means the row is still loading, and setting it replaces every placeholder with
    /// real values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoaded))]
    [NotifyPropertyChangedFor(nameof(NameText))]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    [NotifyPropertyChangedFor(nameof(BadgeBrush))]
    [NotifyPropertyChangedFor(nameof(ModeText))]
    [NotifyPropertyChangedFor(nameof(SubtitleText))]
    [NotifyPropertyChangedFor(nameof(IsMeasurementReady))]
    [NotifyPropertyChangedFor(nameof(IsMeasurementPending))]
    private TestResultInfo? info;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMeasurementReady))]
    [NotifyPropertyChangedFor(nameof(IsMeasurementPending))]
    private bool isDownloaded;

    public IpTesterResultEntry(byte id)
    {
        Id = id;
    }

    public bool IsLoaded => Info is not null;
    /// <summary>
    /// A result with zero samples counts as ready even when it has not been downloaded.
    /// </summary>
    public bool IsMeasurementReady => Info is { } measurement
        && (IsDownloaded || measurement.TotalSampleCount == 0);
    public bool IsMeasurementPending => Info is not null && !IsMeasurementReady;

    /// <summary>
    /// The id is zero-based, so id 0 shows as "#1", and id 255 shows as "#256" because the sum is
    /// an int.
    /// </summary>
    public string NumberText => $"#{Id + 1}";

    /// <summary>
    /// A blank or whitespace name falls back to the numbered label; for example, id 2 gives "Result
    /// 3".
    /// </summary>
    public string NameText => Info is null
        ? "Loading..."
        : string.IsNullOrWhiteSpace(Info.Name) ? $"Result {Id + 1}" : Info.Name;

    public string BadgeText => Info is null ? "···" : IpTesterResultFormat.Badge(Info.Result);

    public IBrush BadgeBrush => Info is null
        ? IpTesterPalette.Offline
        : IpTesterPalette.ForResult(Info.Result);

    public string ModeText => Info is null ? string.Empty : IpTesterControlViewModel.FormatMode(Info.Mode);

    public string SubtitleText => Info is null
        ? NumberText
        : $"{NumberText}  ·  {ModeText}  ·  {Info.TotalSampleCount} samples";
}
