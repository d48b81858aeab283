/*
 * Splash-screen control that loads its markup, then applies safe-area padding to itself.
 */
using Avalonia.Controls;

namespace LanteTra.Views;

public partial class SplashScreenView : UserControl
{
    public SplashScreenView()
    {
        InitializeComponent();
        LanteTra.Utilities.SafeAreaHelper.ApplySafeAreaPadding(this);
    }
}
