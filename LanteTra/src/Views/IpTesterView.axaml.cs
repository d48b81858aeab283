/*
 * Avalonia code-behind that builds this view from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Svg.Skia;

namespace LanteTra.Views;

public partial class IpTesterView : ViewBase<ViewModels.IpTesterViewModel>
{
    public IpTesterView()
    {
        // Must run first so named markup controls exist before use.
        InitializeComponent();
    }
}
