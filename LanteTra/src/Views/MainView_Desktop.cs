/*
 * Shows a desktop main view that listens to the shared IP-Tester service only while attached to
 * the visual tree, popping up a success notification whenever a connection is reported and
 * ignoring disconnects.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using LanteTra.UI.Common.Toolbar;
using System.Diagnostics.CodeAnalysis;
using LanteTra.ViewModels;
using LanteTra.Services;
using DialogHostAvalonia;
using Avalonia.Threading;

namespace LanteTra.Views;
public partial class MainView_Desktop : UserControl
{
    public MainView_Desktop()
    {
        InitializeComponent();

        // Subscribe to IP-Tester connection events and show a success notification on the main thread.
        AttachedToVisualTree += (_, _) =>
        {
            IpTesterService.Instance.ConnectionChanged += OnIpTesterConnectionChanged;
        };

        // Unsubscribing on detach stops the singleton event from keeping this view alive, and
        // pairs with the attach handler so re-attaching never adds a second subscription.
        DetachedFromVisualTree += (_, _) =>
        {
            IpTesterService.Instance.ConnectionChanged -= OnIpTesterConnectionChanged;
        };
    }

    private void OnIpTesterConnectionChanged(object? sender, LanteTra.Services.IpTesterConnectionEventArgs e)
    {
        if (!e.IsConnected)
            return;

        // Posting runs the notification on the UI thread whatever thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            NotificationService.Shared.ShowSuccess(this, "IP-Tester", $"IP-Tester detected on {e.PortName}.");
        });
    }
}
