/*
 * Maps a FirmwareUpdateState to one of three outputs, chosen by the converter parameter: "Visible"
 * gives a bool, "Tooltip" gives text, and any other parameter, including none, gives an SVG asset
 * path. An Unknown state or a non-state value produces false, an empty tooltip and an empty path.
 */
using Avalonia.Data.Converters;
using LanteTra.Services;
using System;
using System.Globalization;

namespace LanteTra.Converters;

/// <summary>
/// Maps <see cref="FirmwareUpdateState"/> to the status icon (green/yellow/red),
/// its visibility and its tooltip.
/// </summary>
public sealed class FirmwareStateConverter : IValueConverter
{
    public static FirmwareStateConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A boxed enum matches the nullable type test; null or a value of any other type becomes
        // Unknown, so an empty binding hides the icon.
        var state = value as FirmwareUpdateState? ?? FirmwareUpdateState.Unknown;
        // The parameter match is exact and case-sensitive; for example, "visible" falls to the
        // default arm and returns an icon path instead of a bool.
        return (parameter as string) switch
        {
            "Visible" => state != FirmwareUpdateState.Unknown,
            "Tooltip" => GetTooltip(state),
            _ => GetIconPath(state),
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Any state outside the three listed gets an empty path.
    /// </summary>
    private static string GetIconPath(FirmwareUpdateState state) => state switch
    {
        FirmwareUpdateState.UpToDate => "/Assets/Gfx/_Icon_Status_green.svg",
        FirmwareUpdateState.UpdateAvailable => "/Assets/Gfx/_Icon_Status_yellow.svg",
        FirmwareUpdateState.Critical => "/Assets/Gfx/_Icon_Status_red.svg",
        _ => string.Empty,
    };

    private static string GetTooltip(FirmwareUpdateState state) => state switch
    {
        FirmwareUpdateState.UpToDate => "The firmware of this device is up to date.",
        FirmwareUpdateState.UpdateAvailable => "A newer firmware version is available for this device.",
        FirmwareUpdateState.Critical => "The installed firmware is known to contain critical bugs. An update is strongly recommended.",
        _ => string.Empty,
    };
}
