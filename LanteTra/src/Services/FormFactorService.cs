using Avalonia;
using Avalonia.Controls;

namespace LanteTra.Services;

/// <summary>
/// Tells whether the app shows its mobile layout: always on phones, and on the desktop while the
/// mobile preview is enabled and the window has a portrait aspect ratio.
/// </summary>
public static class FormFactorService
{
    /// <summary>Width divided by height at or below which a window counts as a phone screen.</summary>
    private const double MobileAspectRatio = 0.8;

    private static readonly bool IsMobilePlatform = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>Raised with the new value whenever <see cref="IsMobile"/> changes.</summary>
    public static event EventHandler<bool>? IsMobileChanged;

    public static bool IsMobile { get; private set; } = IsMobilePlatform;

    /// <summary>
    /// On the desktop, a portrait window switches to the mobile layout (the only way the NFC
    /// pages are reachable there).
    /// </summary>
    public static bool IsDesktopMobilePreviewEnabled { get; set; } = true;

    public static bool IsMobileRatio(Size size) => size.Height > 0 && size.Width / size.Height <= MobileAspectRatio;

    /// <summary>Whether the window the control is shown in uses the mobile layout.</summary>
    public static bool IsMobileFor(Control control)
    {
        if (IsMobilePlatform)
        {
            return true;
        }

        return TopLevel.GetTopLevel(control) is { } topLevel
            ? IsDesktopMobilePreviewEnabled && IsMobileRatio(topLevel.Bounds.Size)
            : IsMobile;
    }

    /// <summary>Sets the layout in use on the desktop; phones stay mobile.</summary>
    public static void Update(bool isMobile)
    {
        var value = IsMobilePlatform || isMobile;
        if (value == IsMobile)
        {
            return;
        }

        IsMobile = value;
        IsMobileChanged?.Invoke(null, value);
    }
}
