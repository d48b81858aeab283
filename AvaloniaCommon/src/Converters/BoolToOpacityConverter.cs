/*
 * Maps a bool to an opacity: true gives the settable Opacity field (default 0.5), while false or
 * any non-bool value gives full opacity; converting back is not supported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace AvaloniaCommon.Converters;

public class BoolToOpacityConverter : IValueConverter
{
    public double Opacity = 0.5;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool v)
        {
            return v ? this.Opacity : 1.0;
        }
        
        return 1.0f;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
