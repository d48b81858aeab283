/*
 * A collapsible section control with a header that shows or hides a content pane, indented by
 * nesting level and showing an icon that rotates with its state. Header, PaneContent, IsExpanded
 * (expanded by default), Indentation and IconBrush are styled properties. IconAngle and
 * IndentationMargin are read-only values computed from IsExpanded and Indentation, and
 * OnPropertyChanged announces their changes so bindings refresh. The pointer-press handler flips
 * IsExpanded, which drives the rest.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace LanteTra.UserControls;

public partial class CollapsiblePanel : UserControl
{
    /// <summary>
    /// Each indentation level shifts the pane left edge by this amount, so Indentation 2 gives a
    /// left margin of 60.
    /// </summary>
    private const double IndentationOffset = 30.0;

    public static readonly StyledProperty<object?> HeaderProperty =
        AvaloniaProperty.Register<CollapsiblePanel, object?>(nameof(Header));

    public static readonly StyledProperty<object?> PaneContentProperty =
        AvaloniaProperty.Register<CollapsiblePanel, object?>(nameof(PaneContent));

    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<CollapsiblePanel, bool>(nameof(IsExpanded), defaultValue: true);

    public static readonly StyledProperty<int> IndentationProperty =
        AvaloniaProperty.Register<CollapsiblePanel, int>(nameof(Indentation), defaultValue: 0);

    public static readonly StyledProperty<IBrush?> IconBrushProperty =
        AvaloniaProperty.Register<CollapsiblePanel, IBrush?>(nameof(IconBrush), defaultValue: Brushes.White);

    /// <summary>
    /// Direct properties with only a getter have no stored value, so changes reach bindings only
    /// through the RaisePropertyChanged calls in OnPropertyChanged.
    /// </summary>
    public static readonly DirectProperty<CollapsiblePanel, double> IconAngleProperty =
        AvaloniaProperty.RegisterDirect<CollapsiblePanel, double>(nameof(IconAngle),
            panel => panel.IconAngle);

    public static readonly DirectProperty<CollapsiblePanel, Thickness> IndentationMarginProperty =
        AvaloniaProperty.RegisterDirect<CollapsiblePanel, Thickness>(nameof(IndentationMargin),
            panel => panel.IndentationMargin);

    public CollapsiblePanel()
    {
        InitializeComponent();
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object? PaneContent
    {
        get => GetValue(PaneContentProperty);
        set => SetValue(PaneContentProperty, value);
    }

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public int Indentation
    {
        get => GetValue(IndentationProperty);
        set => SetValue(IndentationProperty, value);
    }

    public IBrush? IconBrush
    {
        get => GetValue(IconBrushProperty);
        set => SetValue(IconBrushProperty, value);
    }

    /// <summary>
    /// 0 when expanded and -90 when collapsed, so the icon turns a quarter turn counter-clockwise
    /// on collapse.
    /// </summary>
    public double IconAngle => IsExpanded ? 0.0 : -90.0;

    public Thickness IndentationMargin => new(Indentation * IndentationOffset, 0, 0, 0);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // The old angle is rebuilt from the old IsExpanded value; collapsing gives old 0.0 and new
        // -90.0. The indentation branch reports a zero Thickness as the old value, not the
        // previous margin.
        if (change.Property == IsExpandedProperty)
            RaisePropertyChanged(IconAngleProperty, change.GetOldValue<bool>() ? 0.0 : -90.0, IconAngle);
        else if (change.Property == IndentationProperty)
            RaisePropertyChanged(IndentationMarginProperty, new Thickness(), IndentationMargin);
    }

    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        IsExpanded = !IsExpanded;
        // Marking the press handled stops it from bubbling to ancestor controls.
        e.Handled = true;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
