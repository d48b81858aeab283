using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace LanteTra.Services;

/// <summary>Opens web pages and mail links in the system's default application.</summary>
public sealed class UriLauncherService
{
    public static UriLauncherService Shared { get; } = new();

    private UriLauncherService()
    {
    }

    /// <summary>
    /// Returns false when the address is invalid, no window is there to launch from, or the
    /// system refused it. Without a given TopLevel the main window's is used.
    /// </summary>
    public async Task<bool> OpenAsync(string uri, TopLevel? topLevel = null)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target))
        {
            return false;
        }

        topLevel ??= Application.Current?.ApplicationLifetime switch
        {
            IClassicDesktopStyleApplicationLifetime desktop => desktop.MainWindow,
            ISingleViewApplicationLifetime { MainView: { } view } => TopLevel.GetTopLevel(view),
            _ => null
        };
        if (topLevel is null)
        {
            return false;
        }

        try
        {
            return await topLevel.Launcher.LaunchUriAsync(target);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("UriLauncher", $"Opening '{uri}' failed.", ex);
            return false;
        }
    }
}
