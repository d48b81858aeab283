/*
 * A user control that exposes a device tree root, the selected property bag and a HasSelection
 * flag as styled properties. The constructor loads the XAML and then keeps HasSelection equal to
 * whether SelectedObject is non-null each time SelectedObject changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace AvaloniaCommon.Controls;

public partial class DeviceTree : UserControl
{
    public static readonly StyledProperty<object?> DeviceRootProperty =
        AvaloniaProperty.Register<DeviceTree, object?>(nameof(DeviceRoot));

    public object? DeviceRoot
    {
        get => GetValue(DeviceRootProperty);
        set => SetValue(DeviceRootProperty, value);
    }

    public static readonly StyledProperty<Core.IPropertyBag?> SelectedObjectProperty =
        AvaloniaProperty.Register<DeviceTree, Core.IPropertyBag?>(nameof(SelectedObject));
    public Core.IPropertyBag? SelectedObject
    {
        get => GetValue(SelectedObjectProperty);
        set => SetValue(SelectedObjectProperty, value);
    }

    public static readonly StyledProperty<bool> HasSelectionProperty =
        AvaloniaProperty.Register<DeviceTree, bool>(nameof(HasSelection));

    public bool HasSelection
    {
        get => GetValue(HasSelectionProperty);
        set => SetValue(HasSelectionProperty, value);
    }

    public DeviceTree()
    {
        InitializeComponent();
        // Changed is the property's class-wide stream, so the handler uses Sender to update
        // whichever tree raised the change, not only this instance.
        SelectedObjectProperty.Changed.Subscribe(x => {
            if(x.Sender is DeviceTree tree)
            {
                tree.HasSelection = tree.SelectedObject is not null;
            }
        });
    }
}
