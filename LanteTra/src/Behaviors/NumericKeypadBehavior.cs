/*
 * Adds an opt-in attached property to NumericUpDown that, when set to true, replaces tapping the
 * control with a numeric keypad dialog on the mobile form factor. Turning the property on
 * subscribes tunnel-routed pointer press and release handlers. The press handler swallows
 * qualifying taps, and the release handler opens the dialog. The dialog is seeded with the
 * control's bounds and a clamped current value, and the chosen number is written back to Value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LanteTra.Dialogs;
using LanteTra.Services;

namespace LanteTra.Behaviors;

public static class NumericKeypadBehavior
{
    /// <summary>
    /// Serves as the upper bound when Maximum is a sentinel, and as the range width when the bounds
    /// are inverted: Minimum 10 and Maximum 5 give a keypad range of 10 to 1000009.
    /// </summary>
    private const decimal FallbackMaximum = 999999m;

    public static readonly AttachedProperty<bool> IsEnabledProperty = AvaloniaProperty.RegisterAttached<NumericUpDown, bool>(
        "IsEnabled",
        typeof(NumericKeypadBehavior),
        defaultValue: false
    );

    /// <summary>
    /// Registers one class handler, so every NumericUpDown reacts to changes of the attached
    /// property.
    /// </summary>
    static NumericKeypadBehavior()
    {
        IsEnabledProperty.Changed.AddClassHandler<NumericUpDown>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(NumericUpDown element) => element.GetValue(IsEnabledProperty);

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Avalonia supplies ensure values.")]
    public static void SetIsEnabled(NumericUpDown element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(NumericUpDown control, AvaloniaPropertyChangedEventArgs args)
    {
        // Handlers are removed before being added, so setting true repeatedly never stacks
        // duplicates, and setting false leaves none attached.
        control.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        control.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);

        if (args.GetNewValue<bool>() is false)
        {
            return;
        }

        // Tunnel routing lets these handlers see the pointer events before the control's own
        // template parts can handle them.
        control.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        control.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel);
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not NumericUpDown control)
        {
            return;
        }

        if (ShouldHandle(control, e.Source))
        {
            e.Handled = true;
        }
    }

    private static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not NumericUpDown control)
        {
            return;
        }

        if (ShouldHandle(control, e.Source) is false)
        {
            return;
        }

        e.Handled = true;
        // The returned task is discarded; the dialog continues after this handler has already
        // returned.
        _ = ShowKeypadAsync(control);
    }

    private static bool ShouldHandle(NumericUpDown control, object? source)
    {
        if (!control.IsEffectivelyEnabled || control.IsReadOnly)
        {
            return false;
        }

        if (!FormFactorService.IsMobileFor(control))
        {
            return false;
        }

        // Taps inside a RepeatButton, such as the spin buttons, keep their normal stepping
        // behavior.
        if (source is Visual visual && visual.FindAncestorOfType<RepeatButton>() is not null)
        {
            return false;
        }

        return true;
    }

    private static async Task ShowKeypadAsync(NumericUpDown control)
    {
        // Unset bounds arrive as decimal.MinValue or decimal.MaxValue, which become 0 and 999999
        // here.
        var minimum = Sanitize(control.Minimum, 0);
        var maximum = Sanitize(control.Maximum, FallbackMaximum);
        if (maximum <= minimum)
        {
            maximum = minimum + FallbackMaximum;
        }

        var current = control.Value ?? minimum;
        // A null Value starts at the minimum; a value of 1500000 with bounds 0 to 999999 opens as
        // 999999.
        var clamped = Math.Min(Math.Max(Sanitize(current, minimum), minimum), maximum);

        var dialog = new NumericInputDialog(clamped, minimum, maximum, ResolveHeader(control));
        var optionalResult = await dialog.ShowAsync();

        // Value is assigned only when both the outer result and its inner nullable are present;
        // otherwise the control is left unchanged.
        if (optionalResult.HasValue)
        {
            var value = optionalResult.Value;
            if (value.HasValue)
            {
                control.Value = value.Value;
            }
        }
    }

    private static string ResolveHeader(NumericUpDown control)
    {
        // Only a string tooltip can become the header; any other tooltip content falls back to the
        // default text.
        var tooltip = ToolTip.GetTip(control) as string;
        if (!string.IsNullOrWhiteSpace(tooltip))
        {
            return tooltip;
        }

        return "Enter value";
    }

    private static decimal Sanitize(decimal value, decimal fallback) => value is decimal.MinValue or decimal.MaxValue ? fallback : value;
}
