/*
 * Makes the header bar act as a window title bar: a double-click toggles the hosting window
 * between maximized and normal, and a left-button press starts a move-drag. Presses inside buttons
 * or menus are ignored, and safe-area padding is applied during construction.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LanteTra.Utilities;

namespace LanteTra.Views;

public partial class MainView_Mobile : UserControl
{
    public MainView_Mobile()
    {
        InitializeComponent();
        ApplySafeAreaPadding(this);

        // handledEventsToo lets the drag still start when a child control has already marked the
        // press as handled.
        HeaderBar.AddHandler(
            InputElement.PointerPressedEvent,
            OnHeaderBarPointerPressed,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    private static void ApplySafeAreaPadding(Avalonia.Controls.Primitives.TemplatedControl control) =>
        SafeAreaHelper.ApplySafeAreaPadding(control);

    private void OnHeaderBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // When the top level is not a Window, header presses do nothing.
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        if (e.Source is Avalonia.Visual visual)
        {
            if (visual.FindAncestorOfType<Button>() is not null ||
                visual.FindAncestorOfType<Menu>() is not null ||
                visual.FindAncestorOfType<MenuItem>() is not null) return;
        }

        // A double-click of any button toggles the window state, so a double-click never starts a
        // drag.
        if (e.ClickCount == 2)
        {
            window.WindowState = window.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
        else if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
        {
            window.BeginMoveDrag(e);
        }
    }
}
