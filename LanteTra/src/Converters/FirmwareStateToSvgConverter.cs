using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace LanteTra.Converters;

/// <summary>
/// Maps a <see cref="LanteTra.Services.FirmwareUpdateState"/> to its status icon: the icon path of
/// <see cref="FirmwareStateConverter"/>, loaded by <see cref="PathToSvgImageConverter"/>.
/// </summary>
public sealed class FirmwareStateToSvgConverter : IValueConverter
{
    public static FirmwareStateToSvgConverter Instance { get; } = new();

    /// <summary>The status icons keep their own colours.</summary>
    private static readonly PathToSvgImageConverter SvgConverter = new() { Css = string.Empty };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var path = FirmwareStateConverter.Instance.Convert(value, typeof(string), null, culture);
        return SvgConverter.Convert(path, targetType, null, culture);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
