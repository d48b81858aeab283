/*
 * A header control that flips an expanded state when pressed and shows that state by rotating an
 * arrow icon. Styled properties hold the header content, expansion state, indentation level, a
 * content flag and an icon brush. The constructor installs a RotateTransform on ArrowIcon, which
 * UpdateArrowRotation then relies on, and watches the indentation level to set the left margin.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace AvaloniaCommon.Controls;

public partial class CollapsibleHeader : UserControl
{
    /// <summary>indentation offset for each level, in pixels (has to be multiplied with the Intendation value)</summary>
    public const uint INTENDATION_OFFSET = 30;

    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<CollapsibleHeader, object?>(nameof(HeaderContent));

    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<CollapsibleHeader, bool>(nameof(IsExpanded), defaultValue: true);

    public static readonly StyledProperty<uint> IntendationProperty =
        AvaloniaProperty.Register<CollapsibleHeader, uint>(nameof(Intendation), defaultValue: 0);

    public static readonly StyledProperty<bool> HasContentProperty =
        AvaloniaProperty.Register<CollapsibleHeader, bool>(nameof(HasContent), defaultValue: true);

    public static readonly StyledProperty<IBrush?> IconColorProperty =
        AvaloniaProperty.Register<CollapsibleHeader, IBrush?>(nameof(IconColor));

    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        // The arrow is re-rotated only through this setter; setting IsExpandedProperty directly
        // with SetValue does not run it.
        set
        {
            SetValue(IsExpandedProperty, value);
            UpdateArrowRotation();
        }
    }

    public uint Intendation
    {
        get => GetValue(IntendationProperty);
        set => SetValue(IntendationProperty, value);
    }

    public bool HasContent
    {
        get => GetValue(HasContentProperty);
        set => SetValue(HasContentProperty, value);
    }

    public IBrush? IconColor
    {
        get => GetValue(IconColorProperty);
        set => SetValue(IconColorProperty, value);
    }

    public CollapsibleHeader()
    {
        InitializeComponent();
        // Must come before UpdateArrowRotation, which casts RenderTransform to RotateTransform.
        ArrowIcon.RenderTransform = new RotateTransform();
        UpdateArrowRotation();

        // The observable also emits the current value at once, so the margin is set immediately;
        // e.g. Intendation 2 gives a left margin of 60. It replaces the whole Margin.
        this.GetObservable(IntendationProperty).Subscribe(v =>
        {
            // apply indentation to the whole control
            Margin = new Thickness(Intendation * INTENDATION_OFFSET, 0, 0, 0);
        });
    }

    private void OnToggleClick(object? sender, PointerPressedEventArgs e)
    {
        IsExpanded = !IsExpanded;
    }

    private void UpdateArrowRotation()
    {
        var transform = (RotateTransform)ArrowIcon.RenderTransform!;
        // Points the arrow straight (0°) when expanded and turns it a quarter turn back (-90°)
        // when collapsed.
        transform.Angle = IsExpanded ? 0 : -90;
    }
}
