/*
 * Code-behind for the NFC scan screen: after initialization, the iOS placeholder panel is visible
 * only when running on iOS.
 */
using System;
using Avalonia.Controls;
using Avalonia.Platform;

namespace LanteTra.Views;

public partial class NFCScanView : UserControl
{
    public NFCScanView()
    {
        InitializeComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
		paneliOSPlaceholder.IsVisible = OperatingSystem.IsIOS();
    }
}
