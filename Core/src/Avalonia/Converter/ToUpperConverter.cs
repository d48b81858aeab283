/*
 * Binding converter that upper-cases a value's text for display and lower-cases it on the way
 * back, turning null into an empty string.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace Core.Avalonia.Converter {
    public class ToUpperConverter : IValueConverter {
        public object? Convert(object? value, Type targetType,
                               object? parameter, CultureInfo culture) {
            return value?.ToString()?.ToUpper() ?? "";
        }

        public object ConvertBack(object? value, Type targetType,
                                  object? parameter, CultureInfo culture) {
            return value?.ToString()?.ToLower() ?? "";
        }
    }
}
