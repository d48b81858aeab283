/*
 * Shows or hides a spinner image to match a bindable Enabled flag, and keeps the image in step
 * whenever the flag changes.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Reactive.Linq;

namespace AvaloniaCommon.Controls;

public partial class Spinner : UserControl
{
    public static readonly StyledProperty<bool> EnabledProperty =
        AvaloniaProperty.Register<Spinner, bool>(nameof(Enabled));

    public bool Enabled
    {
        get => GetValue(EnabledProperty);
        set => SetValue(EnabledProperty, value);
    }

    public Spinner()
    {
        this.InitializeComponent();
        // GetObservable gives the current value first, so the image visibility is right from
        // construction onward, not only after the first change.
        this.GetObservable(EnabledProperty).Subscribe(new Action<Boolean>(this.OnEnabledChanged));
    }

    protected void OnEnabledChanged(bool enabled)
    {
        SpinnerImage.IsVisible = enabled;
    }
}
