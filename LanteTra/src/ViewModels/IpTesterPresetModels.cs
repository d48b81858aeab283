/*
 * Merges a library preset (official or custom) and a preset stored on the IP-Tester under one name
 * into a single record, and derives from it the origin, device match state, display texts and a
 * field-by-field comparison. IpTesterPresetRecord works out its origin, difference flag, product
 * lookup and image once in its constructor, and every other property is computed from those.
 * Differences builds IpTesterValueDiff rows that compare formatted strings, with AddStage turning
 * pascals into millibar. IpTesterPresetItem wraps a record for a checkable list and runs a
 * callback when its check state changes, and IpTesterPresetFilterOption picks records by origin
 * and holds an observable count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalraNo.solmelor.Models;
using Avalonia.Media.Imaging;
using LanteTra.Models.IpTester;
using LanteTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.ViewModels;

public sealed class IpTesterPresetRecord
{
    /// <summary>
    /// AddStage divides pascal values by this to show millibar, so 2500 Pa is shown as "25".
    /// </summary>
    private const float PascalPerMillibar = 100f;

    public IpTesterPresetRecord(
        string name,
        IpTesterPresetInfo? official,
        IpTesterPresetInfo? custom,
        IpTesterStoredPreset? stored)
    {
        Name = name;
        Official = official;
        Custom = custom;
        Stored = stored;
        // An official entry takes precedence over a custom one. With neither, the record counts as
        // DeviceOnly, and EffectivePreset then reads the stored preset.
        Origin = official is not null ? IpTesterPresetOrigin.Official :
            custom is not null ? IpTesterPresetOrigin.Custom :
            IpTesterPresetOrigin.DeviceOnly;
        // The values are compared only when both a library entry and a stored preset exist.
        // Otherwise this stays false, so a library-only or device-only record never reports a
        // difference.
        DeviceDiffers = Library is not null && stored is not null &&
            !IpTesterPresetComparison.ValuesEqual(Library.ToPreset(), stored.Preset);
        var library = IpTesterPresetService.Instance;
        // A blank or missing article number skips the lookup and leaves Product null. Image below
        // is handled the same way.
        Product = string.IsNullOrWhiteSpace(Library?.ArticleNumber)
            ? null
            : library.FindByArticleNumber(Library.ArticleNumber);
        Image = string.IsNullOrWhiteSpace(Library?.ArticleNumber)
            ? null
            : ProductImageLocator.GetImage(Library.ArticleNumber, Library.RdmUidPrefix);
    }

    public string Name { get; }
    public IpTesterPresetInfo? Official { get; }
    public IpTesterPresetInfo? Custom { get; }
    public IpTesterStoredPreset? Stored { get; }
    public IpTesterPresetOrigin Origin { get; }
    public IpTesterPresetInfo? Library => Official ?? Custom;
    public IpTesterPresetInfo? Product { get; }
    public Bitmap? Image { get; }
    public bool HasImage => Image is not null;
    public bool IsOfficial => Origin == IpTesterPresetOrigin.Official;
    public bool IsCustom => Origin == IpTesterPresetOrigin.Custom;
    public bool IsDeviceOnly => Origin == IpTesterPresetOrigin.DeviceOnly;
    public bool IsInLibrary => Library is not null;
    public bool IsOnDevice => Stored is not null;
    public byte? DeviceId => Stored?.Id;
    public bool DeviceDiffers { get; }
    /// <summary>
    /// Needs both sides present, so a record that exists on only one side never counts as matching.
    /// </summary>
    public bool DeviceMatches => IsOnDevice && IsInLibrary && !DeviceDiffers;
    public bool IsDeviceVerified => IsOfficial && DeviceMatches;
    public bool IsDeviceModified => IsOfficial && DeviceDiffers;
    /// <summary>
    /// True for every non-official record even when its values match the device, and for an
    /// official record whose device copy differs.
    /// </summary>
    public bool IsUnverified => !IsOfficial || DeviceDiffers;

    /// <summary>
    /// Library values take precedence. The stored preset is used only when there is no library
    /// entry, which relies on Stored being set in that case.
    /// </summary>
    public Preset EffectivePreset => Library?.ToPreset() ?? Stored!.Preset;
    public string ModeText => IpTesterControlViewModel.FormatMode(EffectivePreset.Mode);
    public string ArticleNumber => Library?.ArticleNumber ?? string.Empty;

    /// <summary>
    /// The arms are tried in order. A product-based subtitle appears only for non-official records,
    /// then the bare article number is used, and an official record without an article number gets
    /// an empty subtitle.
    /// </summary>
    public string SubtitleText => Origin switch
    {
        IpTesterPresetOrigin.DeviceOnly => "Only on the IP-Tester",
        _ when Product is { } product && !IsOfficial => "Based on " + product.Name + " · " + product.ArticleNumber,
        _ when !string.IsNullOrWhiteSpace(ArticleNumber) => ArticleNumber,
        IpTesterPresetOrigin.Custom => "Custom preset",
        _ => string.Empty
    };

    public string OriginText => Origin switch
    {
        IpTesterPresetOrigin.Official => "VELARO",
        IpTesterPresetOrigin.Custom => "CUSTOM",
        _ => "UNKNOWN"
    };

    /// <summary>
    /// Precedence is verified, then modified, then custom. A device-only record and an official
    /// record that is not on the device both fall through to "UNKNOWN".
    /// </summary>
    public string DeviceBadgeText => this is { IsDeviceVerified: true } ? "VELARO" :
        this is { IsDeviceModified: true } ? "MODIFIED" :
        this is { IsCustom: true } ? "CUSTOM" : "UNKNOWN";

    public string DeviceStateText => IsOnDevice
        ? IsDeviceOnly
            ? "Only on the IP-Tester · slot " + SlotText
            : DeviceDiffers
                ? "On the IP-Tester with different values · slot " + SlotText
                : "On the IP-Tester · slot " + SlotText
        : "Not on the IP-Tester";

    /// <summary>
    /// Slots are shown one-based, so an Id of 0 is shown as "#1".
    /// </summary>
    public string SlotText => Stored is null ? string.Empty : "#" + (Stored.Id + 1);
    /// <summary>
    /// Only the official entry carries a date, shown as a local short date in the current culture.
    /// </summary>
    public string ModifiedAtText => Official?.ModifiedAt?.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// An empty filter matches everything. Otherwise the text is matched as a case-insensitive
    /// substring of the name, the article number or the product name.
    /// </summary>
    public bool Matches(string filter) =>
        filter.Length == 0 ||
        Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
        ArticleNumber.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
        (Product?.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Built from the effective preset, so when a library entry exists its values are shown rather
    /// than the device's.
    /// </summary>
    public IReadOnlyList<IpTesterParameterGroup> ParameterGroups =>
        IpTesterParameterGroup.ForMode(EffectivePreset.Mode, EffectivePreset.Pressure, EffectivePreset.Vacuum, true);

    public IReadOnlyList<IpTesterValueDiff> Differences
    {
        get
        {
            // A comparison needs both sides, so a record present on only one side yields no rows.
            if (Library is null || Stored is null)
                return Array.Empty<IpTesterValueDiff>();

            var app = Library.ToPreset();
            var device = Stored.Preset;
            var rows = new List<IpTesterValueDiff>
            {
                new("Test mode", IpTesterControlViewModel.FormatMode(app.Mode),
                    IpTesterControlViewModel.FormatMode(device.Mode), string.Empty)
            };
            // The stage is added when either mode uses it, so after a mode change the side that
            // does not use the stage shows "–" and the row is flagged as different.
            if (IpTesterPresetComparison.UsesPressure(app.Mode) || IpTesterPresetComparison.UsesPressure(device.Mode))
                AddStage(rows, "Pressure", app.Mode, device.Mode, IpTesterPresetComparison.UsesPressure,
                    app.Pressure.TargetValuePa, device.Pressure.TargetValuePa,
                    app.Pressure.MaxLeakagePa, device.Pressure.MaxLeakagePa,
                    app.Pressure.HoldTimeSeconds, device.Pressure.HoldTimeSeconds,
                    app.Pressure.TimeoutSeconds, device.Pressure.TimeoutSeconds);
            // Vacuum targets are compared by absolute value, so a target that differs only in sign
            // shows the same text on both sides.
            if (IpTesterPresetComparison.UsesVacuum(app.Mode) || IpTesterPresetComparison.UsesVacuum(device.Mode))
                AddStage(rows, "Vacuum", app.Mode, device.Mode, IpTesterPresetComparison.UsesVacuum,
                    Math.Abs(app.Vacuum.TargetValuePa), Math.Abs(device.Vacuum.TargetValuePa),
                    app.Vacuum.MaxLeakagePa, device.Vacuum.MaxLeakagePa,
                    app.Vacuum.HoldTimeSeconds, device.Vacuum.HoldTimeSeconds,
                    app.Vacuum.TimeoutSeconds, device.Vacuum.TimeoutSeconds);
            // Blank info is shown as "–" and other text is trimmed, so differences in surrounding
            // whitespace are not flagged.
            rows.Add(new IpTesterValueDiff("Execution info",
                string.IsNullOrWhiteSpace(app.ExecutionInfo) ? "–" : app.ExecutionInfo.Trim(),
                string.IsNullOrWhiteSpace(device.ExecutionInfo) ? "–" : device.ExecutionInfo.Trim(), string.Empty));
            return rows;
        }
    }

    private static void AddStage(List<IpTesterValueDiff> rows, string stage,
        TestMode appMode, TestMode deviceMode, Func<TestMode, bool> uses,
        float appTarget, float deviceTarget, float appLeakage, float deviceLeakage,
        float appHold, float deviceHold, float appTimeout, float deviceTimeout)
    {
        // Formats to at most one decimal using the invariant culture: 1234 Pa becomes 12.34 mBar
        // and is shown as "12.3". Values that differ only beyond that precision therefore compare
        // as equal.
        static string Pressure(bool used, float pascal) => used ? (pascal / PascalPerMillibar)
            .ToString("0.#", CultureInfo.InvariantCulture) : "–";
        static string Seconds(bool used, float seconds) => used
            ? seconds.ToString("0.#", CultureInfo.InvariantCulture) : "–";
        var appUsesStage = uses(appMode);
        var deviceUsesStage = uses(deviceMode);
        rows.Add(new IpTesterValueDiff(stage + " target", Pressure(appUsesStage, appTarget), Pressure(deviceUsesStage, deviceTarget), "mBar"));
        rows.Add(new IpTesterValueDiff(stage + " max. leakage", Pressure(appUsesStage, appLeakage), Pressure(deviceUsesStage, deviceLeakage), "mBar"));
        rows.Add(new IpTesterValueDiff(stage + " hold time", Seconds(appUsesStage, appHold), Seconds(deviceUsesStage, deviceHold), "s"));
        rows.Add(new IpTesterValueDiff(stage + " timeout", Seconds(appUsesStage, appTimeout), Seconds(deviceUsesStage, deviceTimeout), "s"));
    }
}

public sealed record IpTesterValueDiff(
    string Label,
    string AppValue,
    string DeviceValue,
    string Unit)
{
    /// <summary>
    /// Compares the formatted texts exactly, including the "–" placeholders, not the underlying
    /// numbers.
    /// </summary>
    public bool IsDifferent => !string.Equals(AppValue, DeviceValue, StringComparison.Ordinal);
}

public sealed partial class IpTesterPresetItem : ObservableObject
{
    /// <summary>
    /// Supplied by the owner, typically to recount or refresh the selection whenever any item's
    /// check state changes.
    /// </summary>
    private readonly Action _onCheckedChanged;

    [ObservableProperty]
    private bool _isChecked;

    public IpTesterPresetItem(IpTesterPresetRecord record, Action onCheckedChanged)
    {
        _onCheckedChanged = onCheckedChanged;
        Record = record;
    }

    public IpTesterPresetRecord Record { get; }

    /// <summary>
    /// The generated setter calls this only when IsChecked actually changes value, so setting the
    /// same value again does not fire the callback.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _onCheckedChanged();
}

public sealed partial class IpTesterPresetFilterOption : ObservableObject
{
    [ObservableProperty]
    private int _count;

    public IpTesterPresetFilterOption(IpTesterPresetFilter filter, string label)
    {
        Filter = filter;
        Label = label;
    }

    public IpTesterPresetFilter Filter { get; }
    public string Label { get; }

    /// <summary>
    /// The default arm matches every record, so device-only records are shown only under a filter
    /// other than Official or Custom.
    /// </summary>
    public bool Matches(IpTesterPresetRecord record) => Filter switch
    {
        IpTesterPresetFilter.Official => record.IsOfficial,
        IpTesterPresetFilter.Custom => record.IsCustom,
        _ => true
    };
}
