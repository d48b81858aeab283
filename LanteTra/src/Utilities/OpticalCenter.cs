using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Documents;

namespace LanteTra.Utilities;

/// <summary>
/// Optical Centering — shifts a single-line text element vertically so it looks
/// centered within its layout box.
///
/// The offset is computed from the control's current font (family, size, weight,
/// style, stretch) and applied as a <see cref="TranslateTransform"/>. It is
/// recalculated whenever one of those font properties changes while enabled.
/// </summary>
public static class OpticalCenter
{
    /// <summary>
    /// Attached flag that turns the offset on or off. Setting it to false removes a translate
    /// transform that the offset placed on the control.
    /// </summary>
    public static readonly AttachedProperty<bool> EnableProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Enable", typeof(OpticalCenter));

    public static void SetEnable(Control control, bool value) =>
        control.SetValue(EnableProperty, value);

    public static bool GetEnable(Control control) =>
        control.GetValue(EnableProperty);

    static OpticalCenter()
    {
        // Class handlers run for every Control, so each font handler first checks the flag before
        // doing any work.
        EnableProperty.Changed.AddClassHandler<Control>(OnEnableChanged);
        TextElement.FontFamilyProperty.Changed.AddClassHandler<Control>(OnFontChanged);
        TextElement.FontSizeProperty.Changed.AddClassHandler<Control>(OnFontChanged);
        TextElement.FontWeightProperty.Changed.AddClassHandler<Control>(OnFontChanged);
        TextElement.FontStyleProperty.Changed.AddClassHandler<Control>(OnFontChanged);
    }

    private static void OnEnableChanged(Control control, AvaloniaPropertyChangedEventArgs args) =>
        Apply(control);

    private static void OnFontChanged(Control control, AvaloniaPropertyChangedEventArgs args)
    {
        // Controls that have not opted in keep their RenderTransform as it is.
        if (!GetEnable(control)) return;
        Apply(control); // offset depends on the font
    }

    private static void Apply(Control control)
    {
        if (!GetEnable(control))
        {
            ClearTransform(control);
            return;
        }

        var family  = control.GetValue(TextElement.FontFamilyProperty);
        var size    = control.GetValue(TextElement.FontSizeProperty);
        var weight  = control.GetValue(TextElement.FontWeightProperty);
        var style   = control.GetValue(TextElement.FontStyleProperty);
        var stretch = control.GetValue(TextElement.FontStretchProperty);

        double offset = FontMetricsHelper.GetOpticalCenterOffset(
            family, size, weight, style, stretch);

        // A zero offset needs no transform, so the control is left untransformed instead of
        // carrying an identity translate.
        if (offset == 0.0) { ClearTransform(control); return; }

        // An existing TranslateTransform is reused and only its Y changes, so any X it already
        // holds is kept.
        if (control.RenderTransform is TranslateTransform existing)
        {
            existing.Y = offset;
        }
        else
        {
            control.RenderTransform = new TranslateTransform(0.0, offset);
        }
    }

    private static void ClearTransform(Control control)
    {
        // Only a TranslateTransform is removed. Any other kind of RenderTransform stays in place.
        if (control.RenderTransform is TranslateTransform)
            control.RenderTransform = null;
    }
}
