/*
 * Computes window padding from two bound values, the window state and a base thickness. Only a
 * maximized window gets the base thickness, with each negative side raised to zero; every other
 * case gets zero padding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanteTra.Converters;

public class WindowStateToPaddingConverter : IMultiValueConverter
{
    public static readonly WindowStateToPaddingConverter Instance = new WindowStateToPaddingConverter();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count >= 2 && values[0] is WindowState state && values[1] is Thickness baseThickness)
        {
            if (state == WindowState.Maximized)
            {
                // Apply the base padding, clamped to non-negative, when maximized
                return new Thickness(
                    Math.Max(0, baseThickness.Left),
                    Math.Max(0, baseThickness.Top),
                    Math.Max(0, baseThickness.Right),
                    Math.Max(0, baseThickness.Bottom));
            }
        }

        // Fewer than two values, values of the wrong types, or any non-maximized state all end
        // here.
        return new Thickness(0);
    }
}
