/*
 * Starts the desktop app, keeping one instance per session through a named mutex. It then
 * registers the platform NFC and share services and runs the Avalonia application until its
 * desktop lifetime ends. Any exception that escapes is reported by a message box on Windows or on
 * standard error elsewhere.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using LanteTra.Services;
using CalraNo.zalleria;

namespace LanteTra.Desktop;

static class Program
{
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current user session, so other sessions can run
    /// their own instance.
    /// </summary>
    const string SingleInstanceMutexName = "Local\\LanteTra.Desktop.SingleInstance";

    // Lower the Windows system timer resolution from its default of ~15.6 ms to 1 ms.
    [DllImport("winmm.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static extern uint timeBeginPeriod(uint uMilliseconds);

    [DllImport("winmm.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static extern uint timeEndPeriod(uint uMilliseconds);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    static void ShowMessage(string message)
    {
        if (OperatingSystem.IsWindows())
        {
            // 0x30 shows a warning icon with a single OK button, and the null owner handle leaves
            // the box without a parent window.
            MessageBox(IntPtr.Zero, message, "LanteTra", 0x30);
            return;
        }

        Console.Error.WriteLine(message);
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // The guard is needed because the P/Invoke is marked Windows-only.
        if (OperatingSystem.IsWindows()) timeBeginPeriod(1);

        // Requesting initial ownership means only the creating process holds the mutex; a later
        // process gets isFirstInstance false and owns nothing.
        using var singleInstanceMutex = new System.Threading.Mutex(true, SingleInstanceMutexName, out var isFirstInstance);
        if (!isFirstInstance)
        {
            ShowMessage("This application is already running. Please use the existing instance or close it before restarting. This instance will now close.");
            return;
        }

        try
        {
            // Register the Windows NFC reader so scans are routed into this app.
            // Startup continues whether or not the reader is available.
            try
            {
                NfcService.Instance.Register(new NFCServiceWindows());
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning("NFC", $"NFC reader not available: {ex.Message}");
            }

            // The desktop shares by saving the attachment and opening the mail program.
            ShareService.Instance.Register(new ShareServiceDesktop());

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            ShowMessage($"Fatal application error: {ex}.");
        }
        finally
        {
            // This is reached only by the first instance, since the other path returns before the
            // try, so the release is always made by the owning thread.
            singleInstanceMutex.ReleaseMutex();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new Avalonia.SkiaOptions
            {
                UseOpacitySaveLayer = true
            })
            .LogToTrace();
}
