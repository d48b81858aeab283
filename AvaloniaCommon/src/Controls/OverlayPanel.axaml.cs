/*
 * Declares the styled properties of a user control whose layout is loaded from its markup: an
 * enabled flag defaulting to true, a brush defaulting to solid black, an opacity defaulting to
 * 0.5, and two content slots.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;

namespace AvaloniaCommon.Controls;

public partial class OverlayPanel : UserControl
{

    public static readonly StyledProperty<bool> EnabledProperty =
        AvaloniaProperty.Register<OverlayPanel, bool>(nameof(Enabled),true);

    public bool Enabled
    {
        get => GetValue(EnabledProperty);
        set => SetValue(EnabledProperty, value);
    }

    /// <summary>
    /// The default brush is a single instance, shared as the default value by every OverlayPanel.
    /// </summary>
    public static readonly StyledProperty<IBrush> BrushProperty =
        AvaloniaProperty.Register<OverlayPanel, IBrush>(nameof(Brush), new SolidColorBrush(Colors.Black));

    public IBrush Brush
    {
        get => GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }
    /// <summary>
    /// Registering a new Opacity on this class hides the inherited Visual.Opacity, so code typed as
    /// OverlayPanel sets this value and not the control's own rendering opacity.
    /// </summary>
    public static readonly StyledProperty<double> OpacityProperty =
        AvaloniaProperty.Register<OverlayPanel, double>(nameof(Opacity), 0.5);

    public double Opacity
    {
        get => GetValue(OpacityProperty);
        set => SetValue(OpacityProperty, value);
    }

    public static readonly StyledProperty<object?> ContentPanelProperty =
        AvaloniaProperty.Register<OverlayPanel, object?>(nameof(ContentPanel));

    public object? ContentPanel
    {
        get => GetValue(ContentPanelProperty);
        set => SetValue(ContentPanelProperty, value);
    }

    public static readonly StyledProperty<object?> OverlayContentProperty =
        AvaloniaProperty.Register<OverlayPanel, object?>(nameof(OverlayContent));

    public object? OverlayContent
    {
        get => GetValue(OverlayContentProperty);
        set => SetValue(OverlayContentProperty, value);
    }

    public OverlayPanel()
    {
        InitializeComponent();

    }
}
