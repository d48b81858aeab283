/*
 * Turns a bound bool into one of two prebuilt SVG images of the same update icon, recoloured
 * through CSS on its .main class: blue when true, white otherwise. Both images are built once,
 * when the type is first used, so every binding shares the same two instances.
 */
using Avalonia.Data.Converters;
using Avalonia.Svg.Skia;
using System;
using System.Globalization;

namespace LanteTra.Converters;

/// <summary>
/// Picks the Auto Update icon by state: inactive (white) / active (blue). Same pattern
/// as <see cref="ThemedCloseIconConverter"/>: two cached SVG instances with Css
/// overrides.
/// </summary>
public sealed class AutoUpdateIconConverter : IValueConverter
{
    private const string IconPath = "/Assets/Gfx/Icon_Update_auto.svg";

    public static AutoUpdateIconConverter Instance { get; } = new();

    private static readonly Uri BaseUri = new("avares://LanteTra/");

    /// <summary>
    /// Load catches any failure and yields null, so a missing asset leaves this field null.
    /// </summary>
    private static readonly SvgImage? ActiveIcon = Load(".main { fill: #0096FF; }");
    private static readonly SvgImage? InactiveIcon = Load(".main { fill: #FFFFFF; }");

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not a boolean true, including null or a non-bool value, falls back to
        // the inactive icon.
        if (value is not bool isActive || !isActive)
        {
            return InactiveIcon!;
        }

        return ActiveIcon!;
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
            return null;
        }
    }
}
