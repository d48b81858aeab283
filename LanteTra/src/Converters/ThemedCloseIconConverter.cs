using Avalonia.Data.Converters;
using Avalonia.Svg.Skia;
using System;
using System.Globalization;

namespace LanteTra.Converters;

/// <summary>
/// Picks the Close icon colour: blue for RDM, violet for NFC. Two shared SVG instances
/// with Css overrides are cached, so icon swaps reuse them instead of re-reading the
/// asset on every toggle.
/// </summary>
public sealed class ThemedCloseIconConverter : IValueConverter
{
    public static ThemedCloseIconConverter Instance { get; } = new();

    private static readonly Uri BaseUri = new("avares://LanteTra/");
    private const string IconPath = "/Assets/Gfx/Icon_Close-1.svg";

    // Shared snapshots, one per colour.
    private static readonly SvgImage? RdmIcon = Load(".main { fill: #0096FF; }");
    private static readonly SvgImage? NfcIcon = Load(".main { fill: #997DFF; }");

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not true, including null, gets the RDM colour.
        if (value is not bool isNfc || !isNfc)
            return RdmIcon!; // RDM accent

        return NfcIcon!; // NFC accent
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static SvgImage? Load(string css)
    {
        try
        {
            return new SvgImage
            {
                Source = SvgSource.Load(IconPath, BaseUri),
                Css = css
            };
        }
        catch
        {
            // Asset unavailable: no icon picture.
            return null;
        }
    }
}
