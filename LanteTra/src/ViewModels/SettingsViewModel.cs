/*
 * Backs the settings page: observable properties are seeded from the shared SettingsService
 * settings, and each generated change hook writes its value back and saves at once, sometimes also
 * telling ArtNetService or IpTesterService. Delay and keep-alive are exposed as integer levels
 * that index preset arrays, where level 0 means off and stored values are snapped back to the
 * nearest preset when read. The info commands only show fixed-text dialogs, while the reset
 * command restores defaults, re-reads every property and re-resolves the network interface. The
 * interface label is refreshed on construction, on each navigation and after the interface dialog
 * closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteTra.Dialogs;
using LanteTra.Models;
using LanteTra.Services;
using LanteTra.UI.Pages;
using CalraNo.telrebex;

namespace LanteTra.ViewModels;

public sealed partial class SettingsViewModel : PageViewModelBase
{
    /// <summary>
    /// Shared by the constructor and the demo-mode hook so both show the same text.
    /// </summary>
    private const string DemoModeEnabledMessage = "Demo mode enabled. Simulated nodes and devices are shown.";

    // A zero delay means the delay requested by the device is used.
    private static readonly int?[] InterPacketDelayPresets = { null, 0, 10, 30 };
    // Values are interval in ms / sustained failures in a row.
    private static readonly (int IntervalMs, int FailureThreshold)?[] KeepAlivePresets = { null, (300, 1), (600, 2), (1000, 3) };

    /// <summary>
    /// Index into InterPacketDelayPresets: 0 leaves the delay override off, 1 to 3 pick 0, 10 or 30
    /// ms.
    /// </summary>
    [ObservableProperty]
    private int interPacketDelayLevel;

    [ObservableProperty]
    private int maxFirmwareUploadsTotal;

    [ObservableProperty]
    private bool demoModeEnabled;

    [ObservableProperty]
    private bool ipTesterDemoModeEnabled;

    /// <summary>
    /// Index into KeepAlivePresets, where 0 disables keep-alive.
    /// </summary>
    [ObservableProperty]
    private int keepAliveLevel;

    [ObservableProperty]
    private string selectedNetworkInterface = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public SettingsViewModel()
    {
        Title = "Settings";
        NavKey = "Settings";

        // Backing fields are assigned directly here, so the generated change hooks do not run and
        // opening the page saves nothing.
        var settings = SettingsService.Instance.Settings;
        interPacketDelayLevel = GetInterPacketDelayLevel(settings);
        // A stored value of 0 or less is shown as 1.
        maxFirmwareUploadsTotal = Math.Max(1, settings.MaxFirmwareUploadsTotal);
        demoModeEnabled = settings.DemoModeEnabled;
        ipTesterDemoModeEnabled = settings.IpTesterDemoModeEnabled;
        keepAliveLevel = GetKeepAliveLevel(settings);

        // Shows the demo notice as soon as the page opens if demo mode is already on.
        if (demoModeEnabled)
        {
            statusMessage = DemoModeEnabledMessage;
        }

        UpdateSelectedNetworkInterface();
    }

    public override void OnNavigatedTo()
    {
        base.OnNavigatedTo();
        UpdateSelectedNetworkInterface();
    }

    private static int GetInterPacketDelayLevel(AppSettings settings)
    {
        // With the override off, any stored delay in ms is ignored and the level is 0.
        if (!settings.OverwriteInterPacketDelayTime)
        {
            return 0;
        }

        // Example: a stored 20 ms gives level 1 distance 20 and level 2 distance 10, while level 3
        // also gives 10 but is not strictly smaller, so level 2 (10 ms) wins.
        return FindNearestLevel(InterPacketDelayPresets, p => p!.Value, settings.InterPacketDelayTimeMs);
    }

    private static int GetKeepAliveLevel(AppSettings settings)
    {
        if (!settings.KeepAliveEnabled)
        {
            return 0;
        }

        // Only the interval is compared, so a stored 800 ms is 200 from both 600 and 1000 and
        // stays at level 2 because ties keep the lower level.
        return FindNearestLevel(KeepAlivePresets, p => p!.Value.IntervalMs, settings.KeepAliveIntervalMs);
    }

    /// <summary>
    /// Returns the level whose preset value is closest to the given value. The
    /// first preset is the "disabled" level (index 0) and is skipped.
    /// </summary>
    private static int FindNearestLevel<T>(T[] presets, Func<T, int> selector, int value)
    {
        // Starts at level 1 and compares from 2 on, so only indexes 1 and up are read, and these
        // must be non-null for the selector's null-forgiving access.
        var bestLevel = 1;
        for (var level = 2; level < presets.Length; level++)
        {
            if (Math.Abs(selector(presets[level]) - value) < Math.Abs(selector(presets[bestLevel]) - value))
            {
                bestLevel = level;
            }
        }

        return bestLevel;
    }

    public bool IsIpTesterSupported => IpTesterService.IsSupported;

    public bool IsIpTesterDemoOptionVisible => IpTesterService.IsDemoModeAvailable;

    [RelayCommand]
    private async Task ShowNetworkInterfaceInfoAsync()
    {
        // Each info command builds a dialog with message, title and button text and awaits it;
        // none changes any setting.
        var dialog = new InfoDialog("The network interface used for Art-Net communication with nodes and devices. Select the adapter that is connected to the lighting network.",
            "Network Interface", "OK");
        await dialog.ShowAsync(null);
    }

    [RelayCommand]
    private async Task ShowKeepAliveInfoAsync()
    {
        var dialog = new InfoDialog("Periodically pings all known devices to detect devices that were disconnected. Responsive detects changes fastest but causes the most network traffic, Relaxed is slower but more tolerant of short interruptions. Disabled stops the periodic check.",
            "Keep device list up to date", "OK");
        await dialog.ShowAsync(null);
    }

    [RelayCommand]
    private async Task ShowUploadSpeedInfoAsync()
    {
        var dialog = new InfoDialog("Delay between two data packets during a firmware upload. Default uses the delay requested by the device. Shorter delays speed up the upload, longer delays are more reliable on busy or slow networks.",
            "Upload Speed", "OK");
        await dialog.ShowAsync(null);
    }

    [RelayCommand]
    private async Task ShowMaxFirmwareUploadsTotalInfoAsync()
    {
        var dialog = new InfoDialog("Maximum number of firmware uploads that run at the same time across all ports. Uploads on the same port always run one after another. Further uploads are queued until a slot becomes free.",
            "Max. parallel Uploads overall", "OK");
        await dialog.ShowAsync(null);
    }

    [RelayCommand]
    private async Task ShowDemoModeInfoAsync()
    {
        var dialog = new InfoDialog("Replaces the real Art-Net communication with simulated nodes, devices and firmware updates. Useful to explore the app without connected hardware.",
            "Demo Mode", "OK");
        await dialog.ShowAsync(null);
    }

    [RelayCommand]
    private async Task ShowIpTesterDemoModeInfoAsync()
    {
        var dialog = new InfoDialog("Replaces the serial IP Tester communication with a simulated device that behaves as if it was plugged in.",
            "IP-Tester Demo Mode", "OK");
        await dialog.ShowAsync(null);
    }

    [RelayCommand]
    private async Task ShowResetInfoAsync()
    {
        var dialog = new InfoDialog("Resets all settings to their defaults, including the network interface selection, and clears the DMX personalities learned from unknown fixtures. Templates and automatic update jobs are kept.",
            "Reset Settings", "OK");
        await dialog.ShowAsync(null);
    }

    [RelayCommand]
    private async Task ResetSettingsAsync()
    {
        var confirmed = await new ConfirmationDialog("Reset all settings to their defaults? Templates and automatic update jobs are kept.",
            "Reset", "Cancel").ShowAsync(null);
        // Only an explicit true continues; false or null leaves everything as it was.
        if (confirmed.HasValue && confirmed.Value)
        {
            // The personality cache is cleared along with the settings, and the properties are
            // re-read only after the reset has replaced the values.
            SettingsService.Instance.ResetToDefaults();
            PersonalityCacheService.Instance.Clear();

            var settings = SettingsService.Instance.Settings;
            InterPacketDelayLevel = GetInterPacketDelayLevel(settings);
            MaxFirmwareUploadsTotal = Math.Max(1, settings.MaxFirmwareUploadsTotal);
            DemoModeEnabled = settings.DemoModeEnabled;
            IpTesterDemoModeEnabled = settings.IpTesterDemoModeEnabled;
            KeepAliveLevel = GetKeepAliveLevel(settings);

            // The reset also picks a new default network interface -- apply it
            // right away instead of requiring a restart.
            await ArtNetService.Instance.ResetInterfaceAsync();
            UpdateSelectedNetworkInterface();

            LogService.Instance.Info(nameof(SettingsViewModel), "Settings reset to defaults, personality cache cleared.");
            StatusMessage = "Settings reset to defaults.";
        }
    }

    [RelayCommand]
    private async Task SelectNetworkInterfaceAsync()
    {
        // Clears any earlier message so it does not stay visible after the dialog.
        StatusMessage = string.Empty;
        await NetworkSettingsDialog.ShowDialogAsync();
        UpdateSelectedNetworkInterface();
    }

    private void UpdateSelectedNetworkInterface()
    {
        // Prefers the interface ArtNetService is currently using and falls back to resolving the
        // configured one when none is selected.
        var networkInterface = ArtNetService.Instance.SelectedInterface ?? ArtNetService.ResolveConfiguredInterface();
        SelectedNetworkInterface = networkInterface == null
            ? "No network interface selected"
            : FormatInterface(networkInterface);
    }

    /// <summary>
    /// Produces text such as the adapter name followed by its IP address in parentheses.
    /// </summary>
    private static string FormatInterface(NetworkInterface networkInterface)
        => $"{networkInterface.Name} ({networkInterface.IPAddress})";

    partial void OnInterPacketDelayLevelChanged(int value)
    {
        // Level 0 or an out-of-range level maps to null, turning the override off but keeping the
        // last stored delay. Level 2 sets the override on with 10 ms.
        int? presetValue = value > 0 && value < InterPacketDelayPresets.Length
            ? InterPacketDelayPresets[value]
            : null;
        var settings = SettingsService.Instance.Settings;
        settings.OverwriteInterPacketDelayTime = presetValue != null;
        if (presetValue != null)
        {
            settings.InterPacketDelayTimeMs = presetValue.Value;
        }
        SettingsService.Instance.Save();
    }

    partial void OnMaxFirmwareUploadsTotalChanged(int value)
    {
        // The property keeps whatever it was set to, but the stored value is clamped, so 0 is
        // saved as 1.
        SettingsService.Instance.Settings.MaxFirmwareUploadsTotal = Math.Max(1, value);
        SettingsService.Instance.Save();
    }

    partial void OnDemoModeEnabledChanged(bool value)
    {
        SettingsService.Instance.Settings.DemoModeEnabled = value;
        SettingsService.Instance.Save();
        // The stop is started but not awaited, so the status text updates right away.
        _ = ArtNetService.Instance.StopAsync();
        StatusMessage = value
            ? DemoModeEnabledMessage
            : "Demo mode disabled.";
    }

    partial void OnIpTesterDemoModeEnabledChanged(bool value)
    {
        SettingsService.Instance.Settings.IpTesterDemoModeEnabled = value;
        SettingsService.Instance.Save();
        // Runs after Save, once the new flag is stored.
        IpTesterService.Instance.ApplyDemoMode();
        StatusMessage = value 
            ? "IP Tester demo mode enabled. A simulated IP Tester is attached."
            : "IP Tester demo mode disabled.";
    }

    partial void OnKeepAliveLevelChanged(int value)
    {
        (int IntervalMs, int FailureThreshold)? presetValue = value > 0 && value < KeepAlivePresets.Length
            ? KeepAlivePresets[value]
            : null;

        var settings = SettingsService.Instance.Settings;
        // Example: level 3 enables keep-alive with a 1000 ms interval and a threshold of 3, while
        // level 0 only disables it and leaves the stored interval and threshold as they were.
        settings.KeepAliveEnabled = presetValue != null;
        if (presetValue != null)
        {
            settings.KeepAliveIntervalMs = presetValue.Value.IntervalMs;
            settings.KeepAliveFailureThreshold = presetValue.Value.FailureThreshold;
        }

        SettingsService.Instance.Save();
        // Called after saving, so ArtNetService is told to apply the keep-alive values once they
        // are stored.
        ArtNetService.Instance.ApplyKeepAliveSettings();
    }
}
