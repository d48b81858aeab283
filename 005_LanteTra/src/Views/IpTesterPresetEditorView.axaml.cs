using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LanteTra.Views;

public partial class IpTesterPresetEditorView : UserControl
{
    /// <summary>
    /// Parameterless constructor the Avalonia XAML loader and designer need.
    /// </summary>
    public IpTesterPresetEditorView()
    {
        // Must run first so named controls exist before any use.
        InitializeComponent();
    }
}
