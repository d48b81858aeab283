using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Globalization;

namespace LanteTra.Converters;

/// <summary>
/// True tints the layout guide of the font preview faintly, anything else leaves it transparent.
/// </summary>
public sealed class BoolToGuideBrushConverter : IValueConverter
{
    public static BoolToGuideBrushConverter Instance { get; } = new();

    private static readonly IBrush GuideBrush = new ImmutableSolidColorBrush(0x30FF00FF);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? GuideBrush : Brushes.Transparent;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
