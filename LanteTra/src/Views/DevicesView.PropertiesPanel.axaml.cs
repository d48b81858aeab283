namespace LanteTra.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LanteTra.ViewModels;

/// <summary>
/// The view used to manipulate devices.
/// </summary>
public partial class DevicesView : ViewBase<DevicesViewModel>
{
    /// <summary>
    /// Builds the properties panel shown for a device.
    /// </summary>
    private static Control BuildDevicePropertiesView(IServiceProvider services)
    {
        // Creates a fresh panel on every call, with a 12-unit margin on all four sides; the
        // services argument goes unread here.
        return new DevicePropertiesView
        {
            Margin = new Thickness(12d, 12d, 12d, 12d),
        };
    }
}
