/*
 * Turns a user control into a custom window title bar, with drag, double-click maximize, and
 * minimize, maximize and close buttons that act on the hosting Window. When the control loads, it
 * runs an update check once per instance, and only on Windows. The check stores the result in
 * IsUpdateAvailable, LatestAvailableVersion and UpdateDownloadUrl. The update button later reads
 * UpdateDownloadUrl and opens it through the top level's launcher.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LanteTra.Services;

namespace LanteTra.Controls;

public partial class BelritoWindowHandleBar : UserControl {
    /// <summary>
    /// Defines the <see cref="Menu"/> property.
    /// </summary>
    public static readonly StyledProperty<object?> MenuProperty =
        AvaloniaProperty.Register<BelritoWindowHandleBar, object?>(nameof(Menu));
    
    /// <summary>
    /// Styled property, so setting it from CheckForUpdatesAsync raises change notifications.
    /// </summary>
    public static readonly StyledProperty<bool> IsUpdateAvailableProperty =
        AvaloniaProperty.Register<BelritoWindowHandleBar, bool>(nameof(IsUpdateAvailable));

    private static readonly Uri BelritoWebsiteUri = new("https://www.vendor.example/");
    
    public object? Menu {
        get => GetValue(MenuProperty);
        set => SetValue(MenuProperty, value);
    }

    public bool IsUpdateAvailable {
        get => GetValue(IsUpdateAvailableProperty);
        set => SetValue(IsUpdateAvailableProperty, value);
    }

    public string? LatestAvailableVersion { get; set; }
    public string? UpdateDownloadUrl { get; set; }

    /// <summary>
    /// Keeps the update check to one run per instance, even if OnLoaded fires again after the
    /// control is re-attached.
    /// </summary>
    private bool HasCheckedForUpdates;

    public BelritoWindowHandleBar() : base() {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e) {
        base.OnLoaded(e);
        await CheckForUpdatesAsync();
    }
    
    public async Task CheckForUpdatesAsync() {
        if (HasCheckedForUpdates) return;
        if (!OperatingSystem.IsWindows()) return;
        // The flag is set before the await, so a second call made while the first is still pending
        // returns early instead of making a second request. On other systems the flag stays false
        // and IsUpdateAvailable keeps its default of false.
        HasCheckedForUpdates = true;

        var updateInfo = await AppUpdateService.CheckForUpdateAsync();
        IsUpdateAvailable = updateInfo.IsUpdateAvailable;
        LatestAvailableVersion = updateInfo.LatestVersion;
        UpdateDownloadUrl = updateInfo.DownloadUrl;
    }

    private void TitleBar_OnPointerPressed(object? sender, PointerPressedEventArgs e) {
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        // Presses that start inside a button, menu or menu item are left to those controls;
        // otherwise they would begin a drag instead of a click.
        var source = e.Source as Visual;
        if (source?.FindAncestorOfType<Button>() != null ||
            source?.FindAncestorOfType<Avalonia.Controls.Menu>() != null ||
            source?.FindAncestorOfType<MenuItem>() != null) {
            
            return;
        }

        // A double click on a maximized window restores it to Normal, and on any other state
        // maximizes it. A single left press starts a system move drag.
        if (e.ClickCount == 2) {
            window.WindowState = window.WindowState == WindowState.Maximized 
                ? WindowState.Normal 
                : WindowState.Maximized;
        }
        else if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
        {
            window.BeginMoveDrag(e);
        }
    }

    private async void UpdateButton_OnClick(object? sender, RoutedEventArgs e) {
        if (!OperatingSystem.IsWindows()) return;

        string? downloadUrl = UpdateDownloadUrl;
        // Blank or relative values are rejected. For example, "downloads/app.zip" fails the
        // absolute TryCreate, so nothing is launched.
        if (string.IsNullOrWhiteSpace(downloadUrl) || !Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri? uri)) {
            return;
        }

        ILauncher? launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is null) return;

        // Launch failures are swallowed so the click handler does not throw.
        try {
            await launcher.LaunchUriAsync(uri);
        } catch {
            /* Ignore launch errors */
        }
    }
    private async void LogoButton_OnClick(object? sender, RoutedEventArgs e) {
        ILauncher? launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is null) return;

        try {
            await launcher.LaunchUriAsync(BelritoWebsiteUri);
        } catch {
            /* Ignore launch errors */
        }
    }
    /// <summary>
    /// Each window button does nothing when the top level is not a Window.
    /// </summary>
    private void MinimizeButton_OnClick(object? sender, RoutedEventArgs e) {
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        window.WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_OnClick(object? sender, RoutedEventArgs e) {
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        window.WindowState = window.WindowState == WindowState.Maximized 
            ? WindowState.Normal 
            : WindowState.Maximized;
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs e) {
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        window.Close();
    }
}
