/*
 * A user control exposing two bindable styled properties, State (default FirmwareUpdateState.None)
 * and IconSize (default 16), whose XAML layout is loaded in the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using LanteTra.Services;
using Avalonia.Markup.Xaml;

namespace LanteTra.UserControls;

public partial class UpdateIndicator : UserControl
{
    public static readonly StyledProperty<FirmwareUpdateState> StateProperty =
        AvaloniaProperty.Register<UpdateIndicator, FirmwareUpdateState>(
            nameof(State), FirmwareUpdateState.None);

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<UpdateIndicator, double>(nameof(IconSize), 16.0);

    /// <summary>
    /// Only wraps GetValue and SetValue, so bindings and styles that set StateProperty directly
    /// bypass this setter.
    /// </summary>
    public FirmwareUpdateState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public UpdateIndicator()
    {
        // Without this load the control has no visual content.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
