/*
 * Avalonia user control whose content is defined entirely in XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LanteTra.Views;

public partial class DeviceConfigurationView : UserControl
{
    public DeviceConfigurationView()
    {
        // Loads and applies this control's compiled XAML markup.
        AvaloniaXamlLoader.Load(this);
    }
}
