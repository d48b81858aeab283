using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LanteTra.Services;
using LanteTra.UI.Pages;

namespace LanteTra.ViewModels;

/// <summary>
/// The IP-Tester page: a menu of sections and the status of the attached device. A session with
/// the device is open while the page is shown; the presets of the device are read when it opens.
/// </summary>
public sealed partial class IpTesterViewModel : PageViewModelBase
{
    private const string LogSource = "IPTester";
    private const float PascalPerMillibar = 100f;

    private bool isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    private IpTesterSectionViewModel selectedSection;

    public IpTesterViewModel()
    {
        Title = "IP-Tester";
        NavKey = "IPTester";

        Workspace = new IpTesterPresetWorkspace();
        Control = new IpTesterControlViewModel();
        var presets = new IpTesterPresetsViewModel(Workspace);
        var results = new IpTesterResultsViewModel();
        var logs = new IpTesterLogsViewModel();
        var firmware = new IpTesterFirmwareViewModel();
        Home = new IpTesterHomeViewModel([Control, presets, results, logs, firmware]);
        Sections = [Home, Control, presets, results, logs, firmware];
        selectedSection = Home;

        Home.SectionRequested += (_, section) => SelectedSection = section;
        Control.ReloadPresetsRequested += (_, _) => _ = LoadPresetsAsync();
        Workspace.DevicePresetsChanged += (_, _) => Control.SetPresets(Workspace.DevicePresets);

        var service = IpTesterService.Instance;
        // Service events come from worker threads; the state is refreshed on the UI thread.
        service.ConnectionChanged += (_, e) => Dispatcher.UIThread.Post(() =>
        {
            RefreshState();
            // A device that comes back (after a restart or replugging) while the page is shown gets a
            // session again.
            if (e.IsConnected && isActive)
                _ = OpenSessionAsync();
        });
        service.SessionChanged += (_, _) => Dispatcher.UIThread.Post(RefreshState);
        service.RestartingChanged += (_, _) => Dispatcher.UIThread.Post(RefreshState);
        service.StatusChanged += (_, _) => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(SensorInfoText)));
    }

    public IpTesterHomeViewModel Home { get; }

    public IpTesterControlViewModel Control { get; }

    /// <summary>The preset library shared by the control and presets sections.</summary>
    public IpTesterPresetWorkspace Workspace { get; }

    /// <summary>The sections of the menu, Home first.</summary>
    public IReadOnlyList<IpTesterSectionViewModel> Sections { get; }

    /// <summary>True while a session with the device is open.</summary>
    public bool IsConnected => IpTesterService.Instance.IsSessionOpen;

    public bool IsRestarting => IpTesterService.Instance.IsDeviceRestarting;

    /// <summary>A section that needs the device is usable only while a session is open.</summary>
    public bool IsReady => IsConnected || SelectedSection is { RequiresSession: false };

    public string StatusText
    {
        get
        {
            var service = IpTesterService.Instance;
            if (service.IsDeviceRestarting)
                return "Restarting";
            if (service.IsSessionOpen)
                return "Connected";
            return service.IsConnected ? "Detected" : "Not connected";
        }
    }

    /// <summary>Port and current pressure, e.g. "COM3 · 0.4 mBar"; empty without a device.</summary>
    public string SensorInfoText
    {
        get
        {
            var service = IpTesterService.Instance;
            var port = service.SessionPortName ?? service.ConnectedPortName;
            if (port is null)
                return string.Empty;

            return service.LastStatus is { } status
                ? $"{port} · {status.CurrentPressurePa / PascalPerMillibar:0.0} mBar"
                : port;
        }
    }

    public override void OnNavigatedTo()
    {
        isActive = true;
        SelectedSection.OnActivated();
        _ = OpenSessionAsync();
    }

    public override void OnNavigatedFrom()
    {
        isActive = false;
        SelectedSection.OnDeactivated();
        _ = IpTesterService.Instance.CloseSessionAsync();
    }

    partial void OnSelectedSectionChanged(IpTesterSectionViewModel? oldValue, IpTesterSectionViewModel newValue)
    {
        // Only the shown section is active, so a section left behind stops its work.
        oldValue?.OnDeactivated();
        if (isActive)
            newValue?.OnActivated();
    }

    private async Task OpenSessionAsync()
    {
        var service = IpTesterService.Instance;
        if (service.IsSessionOpen || !service.IsConnected || service.IsDeviceRestarting)
            return;

        if (await service.OpenSessionAsync().ConfigureAwait(true))
        {
            // The shown section may have found no session when it was activated.
            if (isActive)
                SelectedSection.OnActivated();
            await LoadPresetsAsync().ConfigureAwait(true);
        }
    }

    private async Task LoadPresetsAsync()
    {
        try
        {
            await Workspace.LoadFromDeviceAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Loading the presets of the IP-Tester failed.", ex);
        }
    }

    private void RefreshState()
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsRestarting));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SensorInfoText));
    }
}
