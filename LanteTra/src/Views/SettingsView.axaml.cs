/*
 * Avalonia user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace LanteTra.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Generated from the paired XAML file; builds the declared controls.
        InitializeComponent();
    }
}
