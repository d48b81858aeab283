using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace LanteTra.Converters;

/// <summary>
/// True gives a 1 px outline (the layout guides of the font preview), anything else none.
/// </summary>
public sealed class BoolToThicknessConverter : IValueConverter
{
    public static BoolToThicknessConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? new Thickness(1) : new Thickness(0);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
