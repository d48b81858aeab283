using Avalonia.Data.Converters;
using Avalonia.Svg.Skia;
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace LanteTra.Converters;

/// <summary>
/// Loads an SVG icon by asset URI (e.g. "/Assets/Gfx/Icon_Close.svg") and returns a cached
/// <see cref="SvgImage"/> with <see cref="Css"/> applied.
/// </summary>
public sealed class PathToSvgImageConverter : IValueConverter
{
    public static PathToSvgImageConverter Instance { get; } = new();

    private static readonly Uri BaseUri = new("avares://LanteTra/");
    /// <summary>
    /// The key includes Css, so instances with different Css get separate images for the same path.
    /// The cache is static, shared by all instances, and never cleared.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Css, string Path), SvgImage> Cache = new();

    /// <summary>
    /// CSS applied to the SVG before rendering. Override colours using CSS class names
    /// defined inside the SVG (e.g. ".main { fill: #00FF7F; }").
    /// </summary>
    public string Css { get; set; } = ".main { fill: #FFFFFF; }";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string imagePath || string.IsNullOrWhiteSpace(imagePath))
            return null;

        // Two bindings racing on a cache miss may each load the asset; the later write replaces
        // the earlier entry, which is harmless.
        if (Cache.TryGetValue((Css, imagePath), out var cached)) {
            return cached;
        }

        try
        {
            var source = SvgSource.Load(imagePath, BaseUri);
            var image = new SvgImage { Source = source, Css = Css };
            Cache[(Css, imagePath)] = image;
            return image;
        }
        catch
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
