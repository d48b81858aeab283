/*
 * Backs the devices page by mirroring the discovery service's port and RDM device snapshots into
 * the Nodes and Devices collections, keeping the device and node selection in the properties
 * editor, and running firmware update batches that watch each device through its reboot.
 * Navigation starts and stops discovery. While the page is active, a periodic refresh timer, a
 * short coalescing timer fed by discovery notifications, and interface changes all lead into
 * UpdateDevices, which merges each snapshot in place. Every merge re-evaluates the enabled auto
 * update jobs. Matching devices are marked as handled and passed to the same RunFtcUpdateAsync
 * pipeline the manual update command uses, with an optional factory reset and template step
 * afterwards. Overlapping batches share one cancellation source and a counter, which keep
 * IsUpdating true and delay stopping discovery until the last batch ends.
 */
using System.Collections.ObjectModel;
using CalraNo.telrebex;
using CalraNo.telrebex.RDM;
using CalraNo.telrebex.RDM.Ftc;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteTra.Dialogs;
using LanteTra.Models;
using LanteTra.Models.AutoUpdate;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Models.Firmware;
using LanteTra.UI.Pages;
using LanteTra.Services;

namespace LanteTra.ViewModels;

public sealed partial class DevicesViewModel : PageViewModelBase
{
    /// <summary>
    /// Period of the full snapshot merge: mobile platforms refresh every 2000 ms and others every
    /// 750 ms, so phones and tablets rebuild the list less often.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()
        ? TimeSpan.FromMilliseconds(2000)
        : TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Owner name passed to BackgroundTaskService when an update batch acquires it and when the
    /// last overlapping batch releases it.
    /// </summary>
    private const string FtcUpdateBackgroundOwner = "Devices.FtcUpdate";
    /// <summary>
    /// Log source tags. AutoUpdate also carries page lifecycle and device appearance messages, and
    /// FtcUpdate carries flashing and reboot results.
    /// </summary>
    private const string AutoUpdateLogSource = "AutoUpdate";
    private const string FtcUpdateLogSource = "FtcUpdate";

    // How long and how often a rebooting device is polled before it is written off as gone.
    private static readonly TimeSpan RebootTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RebootPollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Pause before each auto update follow-up action. CountdownAsync shows it as a per-second
    /// countdown on the device row.
    /// </summary>
    private static readonly TimeSpan FollowUpDelay = TimeSpan.FromSeconds(5);

    // Change notifications arrive in a burst per discovered device and per detail reply. The
    // collection rebuild is deferred by this delay and restarted by every notification, so one
    // rebuild covers the whole burst instead of running once per adopted device.
    private static readonly TimeSpan DiscoveryCoalesceDelay = TimeSpan.FromMilliseconds(120);

    // After activation the page holds off on the "no devices found" state this long, so the
    // empty state only shows once nothing arrived right after the discovery started.
    private static readonly TimeSpan EmptyStateDelay = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()
        ? TimeSpan.FromSeconds(2)
        : TimeSpan.FromSeconds(2);

    /// <summary>
    /// One line of status text for the whole page, overwritten by the discovery, update and error
    /// paths.
    /// </summary>
    [ObservableProperty] private string statusMessage = string.Empty;
    /// <summary>
    /// Shared by all instances and incremented atomically. Each instance keeps its own number in
    /// instanceId, which prefixes log lines as "[vmN]" so messages from several page instances can
    /// be told apart.
    /// </summary>
    private static int instanceCounter;
    private readonly int instanceId = Interlocked.Increment(ref instanceCounter);

    /// <summary>
    /// Periodic full merge, running only while discovery is running and no stop or failure has
    /// halted it.
    /// </summary>
    private readonly DispatcherTimer refreshTimer;
    /// <summary>
    /// One-shot coalescing timer. OnDiscoveryChanged arms it, and its tick stops it again before
    /// merging.
    /// </summary>
    private readonly DispatcherTimer discoveryTimer;
    /// <summary>
    /// One-shot timer that ends the grace period before ShowEmptyState can become true.
    /// </summary>
    private readonly DispatcherTimer emptyStateTimer;
    /// <summary>
    /// Shared by every overlapping update batch. The first batch creates it and the last one
    /// disposes and clears it, so cancelling it stops all batches running at that moment.
    /// </summary>
    private CancellationTokenSource? updateCancellation;
    /// <summary>
    /// Number of RunFtcUpdateAsync calls in flight. IsUpdating stays true until this drops back to
    /// zero.
    /// </summary>
    private int queuedUpdates;

    /// <summary>
    /// Starts from the form factor service. Later changes arrive through OnIsMobileChanged.
    /// </summary>
    private bool isMobileLayout = FormFactorService.IsMobile;
    public bool IsMobileLayout
    {
        get => isMobileLayout;
        private set
        {
            // SetProperty returns false for an unchanged value, so the two layout slots are
            // notified only on a real switch.
            if (SetProperty(ref isMobileLayout, value))
            {
                OnPropertyChanged(nameof(DesktopLayout));
                OnPropertyChanged(nameof(MobileLayout));
            }
        }
    }
    /// <summary>
    /// Exactly one of these two properties returns this view model and the other returns null,
    /// depending on IsMobileLayout.
    /// </summary>
    public object? DesktopLayout => IsMobileLayout ? null : this;
    public object? MobileLayout => IsMobileLayout ? this : null;
    /// <summary>
    /// The page's content gets no outer margin.
    /// </summary>
    public override Thickness ContentMargin => new(0);

    public bool AutoUpdateEnabled
    {
        // Backed by the service singleton rather than a field, so the value reflects changes made
        // to the service from anywhere else.
        get => AutoUpdateService.Instance.IsEnabled;
        set
        {
            // Assigning the current value does nothing: no notification and no evaluation.
            if (AutoUpdateService.Instance.IsEnabled == value)
            {
                return;
            }

            AutoUpdateService.Instance.IsEnabled = value;
            OnPropertyChanged();
            if (value)
            {
                // Switching the feature on first clears the session's handled marks, so devices
                // skipped earlier are considered again by the evaluation that follows, which is
                // not awaited.
                AutoUpdateService.Instance.ResetHandledDevices();
                _ = EvaluateAutoUpdatesAsync();
            }
        }
    }

    // The jobs lead to the dedicated management page.
    [RelayCommand]
    private async Task OpenAutoUpdateSettingsAsync()
    {
        await AutoUpdateDialog.ShowManagementAsync();

        // The management dialog can change the enabled flag on the service directly, so the bound
        // property is announced again once the dialog closes.
        OnPropertyChanged(nameof(AutoUpdateEnabled));

        // Fresh or edited jobs may match devices that were already handled in this session.
        AutoUpdateService.Instance.ResetHandledDevices();
        if (AutoUpdateEnabled)
        {
            _ = EvaluateAutoUpdatesAsync();
        }
    }

    [RelayCommand]
    private async Task OpenTemplateManagerAsync()
    {
        // Opens the template manager in manage mode. Nothing on this page uses its result.
        await new TemplateManagerDialog(TemplateManagerMode.Manage).ShowAsync();
    }

    /// <summary>
    /// True while queuedUpdates is above zero. OnIsUpdatingChanged forwards it to the properties
    /// editor.
    /// </summary>
    [ObservableProperty] private bool isUpdating;
    /// <summary>
    /// True between OnNavigatedTo and OnNavigatedFrom. Async continuations and posted callbacks
    /// check it to stop once the page has been left.
    /// </summary>
    private bool isActive;
    /// <summary>
    /// Changing it announces PropertiesOverlayContent again, which returns the editor only while
    /// this is true.
    /// </summary>
    [ObservableProperty] private bool isPropertiesOverlayVisible;
    /// <summary>
    /// Flat list of device rows. UpdateDevices merges into it in place, so existing rows keep their
    /// selection and update state.
    /// </summary>
    public ObservableCollection<RdmDeviceItemViewModel> Devices { get; } = [];
    /// <summary>
    /// Port and node rows. UpdateDevices attaches each device row to the node whose address key
    /// matches the device's node key.
    /// </summary>
    public ObservableCollection<RdmNodeItemViewModel> Nodes { get; } = [];
    /// <summary>
    /// Re-read from the service on every navigation to the page.
    /// </summary>
    [ObservableProperty] private bool isDemoMode = ArtNetService.IsDemoMode;

    // Why each device was last rejected from an auto update, keyed by "UID|job". The evaluation
    // runs on every collection change, so identical answers would flood the log in debug builds.
    private readonly Dictionary<string, string> lastAutoUpdateDecisions = new(StringComparer.Ordinal);
    /// <summary>
    /// Last message passed to LogAutoUpdateDebug, kept so an immediate repeat can be dropped.
    /// </summary>
    private string lastAutoUpdateSummary = string.Empty;

    public DevicesViewModel()
    {
        Title = "Devices";
        NavKey = "Devices";
        // The editor gets the update command body and the overlay close handler as callbacks, so
        // it can start an update of the current selection and close its own overlay.
        SelectedProperties = new DevicePropertiesViewModel(FtcUpdateAsync, OnPropertiesCloseRequested);
        // Layout switches arrive from FormFactorService; the handler posts them to the UI thread.
        FormFactorService.IsMobileChanged += OnIsMobileChanged;

        // Background priority keeps list rebuilds behind input and rendering work.
        refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = RefreshInterval
        };
        refreshTimer.Tick += (_, _) => UpdateDevices();

        // Coalesces the burst of discovery notifications into one collection refresh.
        discoveryTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = DiscoveryCoalesceDelay
        };
        discoveryTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per arming. OnDiscoveryChanged arms it
            // again for the next burst.
            discoveryTimer.Stop();
            UpdateDevices();
        };

        // Defers the empty state until the initial discovery had a chance to deliver responses.
        emptyStateTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = EmptyStateDelay
        };
        emptyStateTimer.Tick += (_, _) =>
        {
            // One-shot: from here the empty state may show until WaitForDiscovery or another path
            // clears the flag again.
            emptyStateTimer.Stop();
            emptyStateReady = true;
            RefreshEmptyState();
        };

        // Fills the toolbars for the form factor at creation. OnIsMobileChanged rebuilds them
        // whenever the layout switches.
        BuildFooterToolBar();

        // Volatile.Read gets the current total of created instances for the log line.
        LogService.Instance.Debug(AutoUpdateLogSource, $"[vm{instanceId}] Devices page instance created (total instances: {Volatile.Read(ref instanceCounter)}).");
    }

    /// <summary>
    /// Asks for the screen to stay on while this page is shown.
    /// </summary>
    public override bool KeepScreenOn => true;

    partial void OnIsUpdatingChanged(bool value)
    {
        // Keeps the editor's busy flag in step with the page's.
        SelectedProperties.IsUpdating = value;
    }

    partial void OnIsPropertiesOverlayVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(PropertiesOverlayContent));
    }

    public override void OnNavigatedTo()
    {
        // Demo mode can change in the settings while the page is away, so it is re-read even when
        // the page is already active.
        IsDemoMode = ArtNetService.IsDemoMode;

        // Navigating to a page that is already active does nothing more, so timers and
        // subscriptions are not set up twice.
        if (isActive)
        {
            return;
        }

        isActive = true;

        // Hold back the empty state until the initial discovery reached its first responses.
        emptyStateTimer.Stop();
        // Cleared before discovery starts, so the empty state stays hidden while the first replies
        // come in.
        emptyStateReady = false;
        RefreshEmptyState();
        LogService.Instance.Debug(AutoUpdateLogSource, $"[vm{instanceId}] Devices page activated.");

        // Follow interface changes while the page is active, then start the discovery.
        ArtNetService.Instance.InterfaceStateChanged -= OnInterfaceStateChanged;
        // Removing the handler before adding it means a handler left from an earlier activation is
        // never added a second time.
        ArtNetService.Instance.InterfaceStateChanged += OnInterfaceStateChanged;
        // Posted at background priority, so navigation returns before discovery starts. The page
        // may have been left by the time the callback runs, which is why isActive is checked
        // again.
        Dispatcher.UIThread.Post(() =>
        {
            if (!isActive)
            {
                return;
            }

            _ = InitializeDiscoveryAsync();
        }, DispatcherPriority.Background);
    }

    private async Task InitializeDiscoveryAsync()
    {
        // Starting the network monitor and choosing its polling mode run on the thread pool,
        // keeping that work off the UI thread.
        await Task.Run(() =>
        {
            NetworkMonitorService.Instance.Start();
            UpdateNetworkPollingMode();
        });

        // The page may have been left while the monitor was starting.
        if (!isActive)
        {
            return;
        }

        await ApplyDiscoveryStateAsync(enabled: true);
    }

    public override void OnNavigatedFrom()
    {
        // Leaving a page that is not active does nothing, matching the guard in OnNavigatedTo.
        if (!isActive)
        {
            return;
        }

        isActive = false;
        emptyStateTimer.Stop();
        // Cleared so the next activation begins with a fresh grace period instead of showing the
        // empty state at once.
        emptyStateReady = false;
        RefreshEmptyState();
        LogService.Instance.Debug(AutoUpdateLogSource, $"[vm{instanceId}] Devices page deactivated.");

        if (IsUpdating)
        {
            // Let the update finish in the background instead of cutting it off mid flight.
            return;
        }

        // Reached only when no update is running. The early return above leaves discovery on, and
        // RunFtcUpdateAsync stops it when its last batch ends while the page is inactive.
        ArtNetService.Instance.InterfaceStateChanged -= OnInterfaceStateChanged;

        NetworkMonitorService.Instance.Stop();
        _ = ApplyDiscoveryStateAsync(enabled: false);
    }

    // The interface watch polls fast while the page is active and no discovery is running yet.
    private void UpdateNetworkPollingMode()
    {
        // For example, an active page whose discovery has not started polls fast. Once the service
        // runs, or once the page is left, polling drops back to normal.
        NetworkMonitorService.Instance.SetFastPolling(isActive && !ArtNetService.Instance.IsRunning);
    }

    private void OnInterfaceStateChanged(object? sender, EventArgs e)
    {
        // All work is posted to the UI thread and skipped if the page was left in the meantime.
        Dispatcher.UIThread.Post(() =>
        {
            if (!isActive)
            {
                return;
            }

            UpdateNetworkPollingMode();

            // A running service gets a fresh empty-state grace period, a single discovery
            // subscription, an immediate snapshot merge, and resumed periodic refresh.
            if (ArtNetService.Instance.IsRunning)
            {
                WaitForDiscovery();
                StatusMessage = $"Discovery running on {ArtNetService.Instance.SelectedInterface?.Name ?? "unknown interface"}.";
                ArtNetService.Instance.DiscoveryChanged -= OnDiscoveryChanged;
                ArtNetService.Instance.DiscoveryChanged += OnDiscoveryChanged;
                UpdateDevices();
                refreshTimer.Start();
            }
            else
            {
                // With no running discovery no replies can arrive, so the empty state may show at
                // once and periodic refresh stops.
                emptyStateTimer.Stop();
                emptyStateReady = true;
                refreshTimer.Stop();
                StatusMessage = string.Empty;
            }

            RefreshEmptyState();
        });
    }

    private void OnIsMobileChanged(object? sender, bool value)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Switching the layout also rebuilds the toolbars, since only the mobile layout fills
            // them.
            IsMobileLayout = value;
            BuildFooterToolBar();
        });
    }

    private void BuildFooterToolBar()
    {
        // Both bars are cleared first. The desktop layout ends with no toolbar items, and the
        // mobile layout gets three header and three footer items with no duplicates after repeated
        // rebuilds.
        FooterToolBarItems.Clear();
        HeaderToolBarItems.Clear();

        if (!IsMobileLayout)
            return;

        HeaderToolBarItems.Add(new UI.Common.Toolbar.ToolbarItemViewModel("Rediscovery", "/Assets/Gfx/_Icon_Update_PC.svg", ResetCommand));
        HeaderToolBarItems.Add(new UI.Common.Toolbar.ToolbarItemViewModel("Select Type", "/Assets/Gfx/Icon_SelectAll.svg", SelectTypeCommand));
        HeaderToolBarItems.Add(new UI.Common.Toolbar.ToolbarItemViewModel("Select None", "/Assets/Gfx/Icon_SelectNone.svg", SelectNoneCommand));

        FooterToolBarItems.Add(new UI.Common.Toolbar.ToolbarItemViewModel("Update", "/Assets/Gfx/_Icon_Update_PC.svg", FtcUpdateCommand));
        FooterToolBarItems.Add(new UI.Common.Toolbar.ToolbarItemViewModel("Cancel Tasks", "/Assets/Gfx/_Icon_Cancel.svg", CancelTasksCommand));
        FooterToolBarItems.Add(new UI.Common.Toolbar.ToolbarItemViewModel("Edit", "/Assets/Gfx/Icon_Edit_Toolbar.svg", EditSelectionCommand));
    }

    [RelayCommand(CanExecute = nameof(CanEditSelection))]
    private void EditSelection() => IsPropertiesOverlayVisible = true;

    /// <summary>
    /// Re-queried through NotifyCanExecuteChanged in RefreshSelectedProperties each time any device
    /// row changes.
    /// </summary>
    private bool CanEditSelection() => Devices.Any(d => d.IsSelected);

    private bool OnPropertiesCloseRequested()
    {
        // Returns whether it actually closed the overlay. False tells the caller there was nothing
        // open to close.
        if (!IsPropertiesOverlayVisible)
            return false;

        IsPropertiesOverlayVisible = false;
        return true;
    }

    public object? PropertiesOverlayContent =>
        IsPropertiesOverlayVisible ? SelectedProperties : null;

    /// <summary>
    /// Computed on each read. RefreshEmptyState announces it together with the two flags derived
    /// from it.
    /// </summary>
    public bool HasDevices => Devices.Count > 0 || Nodes.Count > 0;

    // Tracks whether the initial discovery was given a chance to deliver its responses.
    private bool emptyStateReady;

    /// <summary>Gets whether the "no devices found" state is shown instead of the device lists.</summary>
    public bool ShowEmptyState => emptyStateReady && !HasDevices;

    /// <summary>
    /// Gets whether the network hint is shown. It is suppressed while demo mode is active.
    /// </summary>
    public bool ShowNetworkHint => !HasDevices && !ArtNetService.IsDemoMode;

    [RelayCommand]
    private static void OpenSettings() => NavigationService.Shared.RequestNavigation("Settings");

    [RelayCommand]
    private async Task OpenNetworkSettingsAsync()
    {
        var changed = await NetworkSettingsDialog.ShowDialogAsync();
        // A dialog closed without changes leaves discovery as it is.
        if (!changed)
        {
            return;
        }

        // Only an active page restarts discovery with the new settings, resetting the grace period
        // first. An inactive page picks the settings up on its next activation.
        if (isActive)
        {
            emptyStateTimer.Stop();
            emptyStateReady = false;
            RefreshEmptyState();
            await ApplyDiscoveryStateAsync(enabled: true);
        }

        // Announced again because the restart above can change whether devices or hints are shown.
        RefreshEmptyState();
    }

    private void RefreshEmptyState()
    {
        // All three properties are computed, not stored, so this must run after any change to the
        // collections or to emptyStateReady for the view to see it.
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowNetworkHint));
    }

    // Holds the empty state back until one or two discovery broadcasts had a chance to answer.
    private void WaitForDiscovery()
    {
        // Stopping and then starting restarts the countdown, so each call gives a full
        // EmptyStateDelay counted from now, not from an earlier call.
        emptyStateTimer.Stop();
        emptyStateReady = false;
        RefreshEmptyState();
        emptyStateTimer.Start();
    }

    /// <summary>Gets the properties editor view model.</summary>
    public DevicePropertiesViewModel SelectedProperties { get; }

    /// <summary>
    /// Fires for any property of any subscribed row, including progress and status changes during
    /// updates, so the editor and command states are recomputed often.
    /// </summary>
    private void OnDevicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RefreshSelectedProperties();
    }

    private void RefreshSelectedProperties()
    {
        var selected = Devices.Where(d => d.IsSelected).ToList();
        // Whether both commands can run depends on the selection, so they are re-queried on every
        // pass.
        FtcUpdateCommand.NotifyCanExecuteChanged();
        EditSelectionCommand.NotifyCanExecuteChanged();

        // An empty device selection closes the overlay.
        if (selected.Count == 0)
            IsPropertiesOverlayVisible = false;

        // A node whose row was deselected elsewhere is no longer the selected node.
        if (SelectedNode?.IsRowSelected == false)
        {
            SelectedNode = null;
        }

        // With no devices selected, a remaining node selection keeps the editor on that node.
        if (selected.Count == 0 && SelectedNode is not null)
        {
            SelectedProperties.RefreshNode();
            return;
        }

        // Device and node selection exclude each other. When both exist the devices win and the
        // node row is deselected.
        if (selected.Count > 0 && SelectedNode is not null)
        {
            SelectedNode.IsRowSelected = false;
            SelectedNode = null;
        }

        // Also reached with an empty list, which clears the editor's device view.
        SelectedProperties.Update(selected);
    }

    /// <summary>
    /// The node whose properties are shown. RefreshSelectedProperties clears it whenever devices
    /// are selected.
    /// </summary>
    private RdmNodeItemViewModel? SelectedNode { get; set; }

    /// <summary>
    /// Deselecting every device first runs RefreshSelectedProperties once per changed row. The
    /// assignment and UpdateNode come afterwards, so the given node ends up in the editor
    /// regardless of what those handlers did.
    /// </summary>
    public void SelectNode(RdmNodeItemViewModel node)
    {
        foreach (var device in Devices)
        {
            device.IsSelected = false;
        }

        foreach (var item in Nodes)
        {
            // Only the passed node keeps its row selected, compared by reference.
            item.IsRowSelected = ReferenceEquals(item, node);
        }

        SelectedNode = node;
        SelectedProperties.UpdateNode(node);
    }

    public void SelectDevice(RdmDeviceItemViewModel device, bool extend)
    {
        // Any device click ends a node selection.
        if (SelectedNode is not null)
        {
            SelectedNode.IsRowSelected = false;
            SelectedNode = null;
        }

        if (extend || IsMobileLayout)
        {
            // Mobile checkboxes and Ctrl-clicks add single devices to the selection.
            device.IsSelected = !device.IsSelected;
            return;
        }

        // A plain click on desktop makes the clicked row the only selected device.
        foreach (var entry in Devices)
        {
            entry.IsSelected = ReferenceEquals(entry, device);
        }
    }

    [RelayCommand]
    private void SelectType()
    {
        // The first selected row in list order decides which model is matched.
        var reference = Devices.FirstOrDefault(d => d.IsSelected);
        if (reference == null)
        {
            StatusMessage = "Select one device first to select all devices of that type.";
            return;
        }

        foreach (var device in Devices)
        {
            // Devices of other models are deselected, so the result is exactly the rows sharing
            // the reference model id.
            device.IsSelected = device.DeviceModelId == reference.DeviceModelId;
        }
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var device in Devices)
        {
            device.IsSelected = false;
        }
    }

    [RelayCommand]
    private void CancelTasks()
    {
        // With no update running there is no source to cancel.
        if (!IsUpdating)
        {
            return;
        }

        // Cancels the shared source, which reaches every batch currently running and every reboot
        // wait started with its token, not only the latest batch.
        updateCancellation?.Cancel();
        StatusMessage = "Cancelling running updates...";
    }

    /// <summary>
    /// Turns any failure of the reboot wait into a status on the row instead of an exception, so
    /// Task.WhenAll over the reboot tasks in RunFtcUpdateAsync does not fault because of one
    /// device.
    /// </summary>
    private async Task WaitForDeviceSafeAsync(RdmDeviceItemViewModel device, CancellationToken cancellationToken)
    {
        try
        {
            await WaitForDeviceAsync(device, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            device.ActivityState = DeviceActivityState.None;
            device.UpdateStatus = "Cancelled";
        }
        catch (Exception ex)
        {
            device.ActivityState = DeviceActivityState.None;
            device.UpdateStatus = ex.Message;
        }
    }

    private async Task WaitForDeviceAsync(RdmDeviceItemViewModel device, CancellationToken cancellationToken)
    {
        // The device reboots into its application firmware once the image is flashed. It stops
        // answering pings and reports its previous version until it came back up, so keep polling
        // until it reports a new version, RebootTimeout passes or the wait is cancelled.
        var startedAt = DateTimeOffset.UtcNow;
        // Captured before the label is reset below. An empty or whitespace value means any
        // successful reply counts as the new firmware.
        var previousVersion = device.SoftwareVersion;
        device.UpdateStatus = FormatRebootStatus(TimeSpan.Zero);

        // Discard the cached details so the next read reflects the rebooted device.
        ArtNetService.Instance.InvalidateDeviceDetails(device.Uid);
        // The dash shows on the row until the device reports again.
        device.SoftwareVersion = "-";

        // The first delay comes before the first ping, giving the device a moment to go down.
        await Task.Delay(RebootPollInterval, cancellationToken);

        while (DateTimeOffset.UtcNow - startedAt < RebootTimeout)
        {
            // The loop ends when the device reports a changed version, when RebootTimeout has
            // passed, on cancellation, or on an exception.
            cancellationToken.ThrowIfCancellationRequested();

            var elapsed = DateTimeOffset.UtcNow - startedAt;
            device.UpdateStatus = FormatRebootStatus(elapsed);

            // A ping answer alone is not enough; the details are re-read so the version label
            // reflects the rebooted device. If the refresh fails, the pass counts as unreachable.
            var reachable = await ArtNetService.Instance.PingDeviceAsync(device.Uid, cancellationToken);
            if (reachable)
            {
                reachable = await ArtNetService.Instance.RefreshDeviceDetailsAsync(device.Uid);
            }

            if (reachable)
            {
                var version = ArtNetService.Instance.GetSoftwareVersionLabel(device.Uid);
                if (string.IsNullOrWhiteSpace(previousVersion) ||
                    !string.Equals(version, previousVersion, StringComparison.Ordinal))
                {
                    // Back up reporting a different version, the boot firmware rebooted into the
                    // application firmware and confirmed the update.
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        device.SoftwareVersion = version;
                    }

                    device.ActivityState = DeviceActivityState.UpdateCompleted;
                    device.UpdateStatus = "Completed";
                    LogService.Instance.Info(FtcUpdateLogSource, $"Device {device.UidText} came back after {(DateTimeOffset.UtcNow - startedAt).TotalSeconds:F1} s reporting version '{version}' (was '{previousVersion}').");
                    UpdateDevices();
                    return;
                }

                // An unchanged version is not taken as proof. The cached details are discarded so
                // the next pass reads them again.
                ArtNetService.Instance.InvalidateDeviceDetails(device.Uid);
            }

            // With a 2 minute RebootTimeout and 1 s pauses, a device that never answers gets at
            // most about 120 polls, and fewer when pings take time.
            await Task.Delay(RebootPollInterval, cancellationToken);
        }

        // The wait timed out without a version change. The row leaves the waiting state, so
        // UpdateDevices may drop it if the device is still missing from the snapshot.
        LogService.Instance.Warning(FtcUpdateLogSource, $"Device {device.UidText} did not report a new version within {RebootTimeout.TotalSeconds:F0} s (was '{previousVersion}').");
        device.ActivityState = DeviceActivityState.None;
        device.UpdateStatus = "No response after reboot";
        UpdateDevices();
    }

    /// <summary>
    /// Minutes come from the truncated total and seconds are zero-padded: 75 s elapsed gives
    /// "Rebooting (1:15)" and 5 s gives "Rebooting (0:05)".
    /// </summary>
    private static string FormatRebootStatus(TimeSpan elapsed) =>
        $"Rebooting ({(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2})";

    /// <summary>
    /// Delegates to RdmDeviceItemViewModel.CanUpdateTogether with a copy of the current selection,
    /// which can be empty.
    /// </summary>
    private bool CanFtcUpdate() => RdmDeviceItemViewModel.CanUpdateTogether(Devices.Where(d => d.IsSelected).ToList());

    [RelayCommand]
    private async Task ResetAsync()
    {
        // Rows are unsubscribed before the clear, so cleared rows no longer call
        // RefreshSelectedProperties.
        emptyStateTimer.Stop();
        emptyStateReady = false;
        foreach (var device in Devices)
        {
            device.PropertyChanged -= OnDevicePropertyChanged;
        }

        Devices.Clear();
        Nodes.Clear();
        SelectedNode = null;
        // Runs with an empty selection, which closes the overlay and resets the editor.
        RefreshSelectedProperties();
        RefreshEmptyState();

        try
        {
            // If the restart fails, its message becomes the status and the empty state may show
            // immediately.
            await ArtNetService.Instance.RefreshAsync();
            StatusMessage = "Discovery restarted.";
        }
        catch (Exception ex)
        {
            emptyStateTimer.Stop();
            emptyStateReady = true;
            StatusMessage = ex.Message;
        }

        // Rebuilds from whatever the service holds now, which may already include replies.
        UpdateDevices();
        // Demo mode and a stopped service get no grace period, since no discovery replies are
        // expected.
        if (ArtNetService.Instance.IsRunning && !ArtNetService.IsDemoMode)
        {
            WaitForDiscovery();
        }
        else
        {
            emptyStateReady = true;
            RefreshEmptyState();
        }
    }

    /// <summary>
    /// AllowConcurrentExecutions lets a new batch start while another is still running.
    /// RunFtcUpdateAsync coordinates them through queuedUpdates and the shared cancellation source.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFtcUpdate), AllowConcurrentExecutions = true)]
    private async Task FtcUpdateAsync()
    {
        // The selection is copied here, so later selection changes do not affect this batch.
        var selected = Devices.Where(d => d.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select at least one device for the FTC update.";
            return;
        }

        // The first selected device supplies the UID and name for the dialog. Without product
        // info, only a local file can be picked.
        var image = await Dialogs.UpdateFirmwareDialogBase.ShowForFormFactorAsync(
            selected[0].Uid,
            selected[0].Product?.DisplayName ?? selected[0].DisplayName,
            "Update",
            localFileOnly: selected[0].Product is null);

        // Null means the dialog was dismissed without choosing an image.
        if (image is null)
        {
            return;
        }

        await RunFtcUpdateAsync(selected, image);
    }

    private async Task RunFtcUpdateAsync(IReadOnlyList<RdmDeviceItemViewModel> selected, Models.Firmware.FirmwareImage image)
    {
        var firmwareName = image.Name;
        LogService.Instance.Info(FtcUpdateLogSource, $"Update batch started: firmware '{firmwareName}' (version {Models.Firmware.FirmwareVersion.Format(image.VersionId)}, {image.Data.Length} bytes) for {selected.Count} device(s): {string.Join(", ", selected.Select(device => $"{device.UidText} '{device.DisplayName}' currently {device.SoftwareVersion}"))}.");
        // Counts this batch. The finally block decrements it, and the batch that brings it to zero
        // resets the shared state.
        queuedUpdates++;
        IsUpdating = true;
        BackgroundTaskService.Instance.Acquire(FtcUpdateBackgroundOwner);
        // Joins the source of an already running batch if there is one, so one CancelTasks call
        // reaches every overlapping batch.
        updateCancellation ??= new CancellationTokenSource();
        var cancellationToken = updateCancellation.Token;

        // Each device gets its own token, cancelling one does not affect the others.
        var deviceCancellations = new Dictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        foreach (var device in selected)
        {
            device.UpdateStatus = "Queued";
            device.UpdateProgress = 0;
            device.ActivityState = DeviceActivityState.Updating;
            var deviceCancellation = new CancellationTokenSource();
            // Keyed by the UID text, the same form the upload's token callback converts its UID
            // to.
            deviceCancellations[device.UidText] = deviceCancellation;
            // The row receives its own source through BeginUpdate. EndUpdate follows when flashing
            // completes, after the results, and again in the finally block.
            device.BeginUpdate(deviceCancellation);
        }

        try
        {
            var data = image.Data;
            // An empty image ends the batch here, and the finally block still runs.
            if (data.Length == 0)
            {
                LogService.Instance.Error(FtcUpdateLogSource, $"Update batch aborted: the firmware image '{firmwareName}' contains no data.");
                StatusMessage = "The selected firmware file is empty.";
                return;
            }

            foreach (var device in selected)
            {
                device.UpdateProgress = 0;
            }

            // Maps progress reports and results back to rows by UID text. Reports for unknown UIDs
            // are ignored.
            var byUid = selected.ToDictionary(d => d.UidText, StringComparer.Ordinal);
            var rebootTasks = new Dictionary<string, Task>(StringComparer.Ordinal);
            // Progress<T> runs this handler through the synchronization context captured when it
            // is constructed here, not on the reporting thread.
            var progress = new Progress<FtcUploadProgress>(update =>
            {
                var key = update.Uid.ToString();
                if (!byUid.TryGetValue(key, out var device))
                {
                    return;
                }

                // The status text is the described state followed by the percentage rounded to a
                // whole number, so 42.6 shows as "43%".
                device.UpdateProgress = update.PercentComplete;
                device.UpdateStatus = update.IsQueued
                    ? "Queued"
                    : $"{FtcUploadStateText.Describe(update.State)} {update.PercentComplete:F0}%";

                // Only the first FlashingCompleted report per device starts a reboot wait. Repeats
                // and all other states stop here.
                if (update.State != FtcUploadState.FlashingCompleted || rebootTasks.ContainsKey(key))
                {
                    return;
                }

                // The device finished flashing. Its reboot is observed separately so the
                // remaining devices keep flashing meanwhile.
                device.UpdateStatus = "Completed";
                device.ActivityState = DeviceActivityState.WaitingForDevice;
                device.EndUpdate();
                rebootTasks[key] = WaitForDeviceSafeAsync(device, cancellationToken);
            });

            StatusMessage = $"Uploading {firmwareName} ({data.Length} bytes) to {selected.Count} device(s)...";
            // All devices go in as one list. The per-device token lookup lets a single device be
            // cancelled, while the shared token cancels them all.
            var results = await ArtNetService.Instance.UploadFirmwareAsync(
                selected.Select(d => d.Uid).ToList(),
                data,
                progress,
                cancellationToken,
                uid =>
                {
                    // A UID without an entry gets CancellationToken.None, so only the shared token
                    // can cancel it.
                    return deviceCancellations.TryGetValue(uid.ToString(), out var deviceCancellation)
                        ? deviceCancellation.Token
                        : CancellationToken.None;
                },
                installedVersionId: image.VersionId);

            // Every result is logged, successes as Info and failures as Error, with the
            // transferred byte count and the last response status.
            foreach (var result in results)
            {
                var uid = result.Uid.ToString();
                var resultLine = $"Device {uid}: {(result.Success ? "succeeded" : "failed")} in state {result.FinalState} " +
                                 $"after {result.BytesTransferred}/{result.TotalBytes} bytes in {result.Duration.TotalSeconds:F2} s, " +
                                 $"status {result.LastResponseStatus?.ToString() ?? "none"}" +
                                 (string.IsNullOrEmpty(result.Message) ? string.Empty : $" - {result.Message}");
                if (result.Success)
                {
                    LogService.Instance.Info(FtcUpdateLogSource, resultLine);
                }
                else
                {
                    LogService.Instance.Error(FtcUpdateLogSource, resultLine);
                }

                if (!byUid.TryGetValue(uid, out var device))
                {
                    LogService.Instance.Warning(FtcUpdateLogSource, $"Device {uid} reported a result but is no longer part of the batch, the status is dropped.");
                    continue;
                }

                device.EndUpdate();
                // Progress comes from byte counts: 3000 of 12000 bytes gives 25, and zero total
                // bytes gives 0 instead of dividing by zero.
                device.UpdateProgress = result.TotalBytes > 0
                    ? Math.Clamp(result.BytesTransferred * 100.0 / result.TotalBytes, 0, 100)
                    : 0;

                if (rebootTasks.ContainsKey(uid))
                {
                    // Already handled by the progress callback above.
                    continue;
                }

                // Three outcomes: success, cancelled state, or failure with the result message
                // appended.
                device.UpdateStatus = result.Success
                    ? "Completed"
                    : result.FinalState == FtcUploadState.Cancelled
                        ? "Cancelled"
                        : $"Failed: {result.Message}";
                device.ActivityState = result.Success ? DeviceActivityState.UpdateCompleted : DeviceActivityState.None;

                // Successful devices that were not seen completing through progress reports start
                // their reboot wait here.
                if (result.Success)
                {
                    rebootTasks[uid] = WaitForDeviceSafeAsync(device, cancellationToken);
                }
            }

            var updated = results.Count(r => r.Success);
            StatusMessage = $"FTC update finished: {updated}/{results.Count} device(s) updated.";
            LogService.Instance.Info(FtcUpdateLogSource, $"Update batch finished for '{firmwareName}': {updated}/{results.Count} device(s) updated, {rebootTasks.Count} waiting for reboot.");

            // The batch stays counted in queuedUpdates until every reboot wait has ended, so
            // IsUpdating also covers the reboot phase.
            if (rebootTasks.Count > 0)
            {
                await Task.WhenAll(rebootTasks.Values);
            }
        }
        catch (OperationCanceledException)
        {
            LogService.Instance.Warning(FtcUpdateLogSource, $"Update batch for '{firmwareName}' was cancelled for {string.Join(", ", selected.Select(device => device.UidText))}.");
            // Cancellation overwrites the status and activity state of every row in the batch.
            foreach (var device in selected)
            {
                device.UpdateStatus = "Cancelled";
                device.ActivityState = DeviceActivityState.None;
            }

            StatusMessage = "FTC update cancelled.";
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(FtcUpdateLogSource, $"Update batch for '{firmwareName}' failed unexpectedly for {string.Join(", ", selected.Select(device => device.UidText))}.", ex);
            StatusMessage = ex.Message;
            // Unexpected failures clear the activity state of all rows, so UpdateDevices may drop
            // devices that are missing from the snapshot.
            foreach (var device in selected)
            {
                device.ActivityState = DeviceActivityState.None;
            }
        }
        finally
        {
            // EndUpdate runs for every row on every exit path, including the empty-image return.
            foreach (var device in selected)
            {
                device.EndUpdate();
            }

            // The per-device sources are disposed once the rows have ended their update.
            foreach (var deviceCancellation in deviceCancellations.Values)
            {
                deviceCancellation.Dispose();
            }

            // Only the batch that brings the counter to zero resets the shared state. The shared
            // source is disposed and cleared, so a later batch starts with one that is not already
            // cancelled, and the background owner is released.
            if (--queuedUpdates == 0)
            {
                IsUpdating = false;
                updateCancellation?.Dispose();
                updateCancellation = null;
                BackgroundTaskService.Instance.Release(FtcUpdateBackgroundOwner);

                // OnNavigatedFrom deferred stopping discovery while this update ran. An active
                // page resumes periodic refresh instead.
                if (!isActive)
                {
                    _ = ApplyDiscoveryStateAsync(enabled: false);
                }
                else
                {
                    refreshTimer.Start();
                }
            }
        }
    }

    /// <summary>
    /// Single entry point for starting (enabled true) and stopping discovery. Any exception is
    /// caught and shown in StatusMessage, so callers can discard the returned task.
    /// </summary>
    private async Task ApplyDiscoveryStateAsync(bool enabled)
    {
        try
        {
            if (enabled)
            {
                // Starting is skipped for a page that is no longer active, for example when the
                // call was queued before navigating away.
                if (!isActive)
                {
                    return;
                }

                // The interface is not chosen by default, the network settings must be applied first.
                // This checks the setting itself, because the interface watch assigns interfaces on its
                // own once it ran, which would otherwise look just like a configured setting.
                if (!ArtNetService.IsDemoMode &&
                    ArtNetService.Instance.SelectedInterface is null &&
                    await Task.Run(ArtNetService.ResolveConfiguredInterface) is null)
                {
                    // With no interface the empty state shows at once, the status is cleared,
                    // periodic refresh stops, and the interface watch keeps polling fast.
                    emptyStateTimer.Stop();
                    emptyStateReady = true;
                    refreshTimer.Stop();
                    StatusMessage = string.Empty;
                    RefreshEmptyState();
                    UpdateNetworkPollingMode();
                    return;
                }

                // StartAsync is launched on the thread pool; the code after the await updates page
                // state and timers.
                await Task.Run(() => ArtNetService.Instance.StartAsync());

                // Simulated devices are there immediately, so demo mode skips the grace period.
                if (ArtNetService.IsDemoMode)
                {
                    emptyStateTimer.Stop();
                    emptyStateReady = true;
                }
                else
                {
                    WaitForDiscovery();
                }

                StatusMessage = ArtNetService.IsDemoMode
                    ? "Demo mode active. Showing simulated devices."
                    : $"Discovery running on {ArtNetService.Instance.SelectedInterface?.Name ?? "unknown interface"}.";

                ArtNetService.Instance.DiscoveryChanged -= OnDiscoveryChanged;
                // Removing the handler before adding it keeps a single subscription when discovery
                // is started again.
                ArtNetService.Instance.DiscoveryChanged += OnDiscoveryChanged;
                UpdateDevices();
                refreshTimer.Start();

                // Discovery is now running, so the interface watch drops back from fast polling.
                UpdateNetworkPollingMode();
            }
            else
            {
                // Notifications are detached and both timers stopped before the service stops.
                // Notifications already posted cannot arm the coalescing timer, because
                // OnDiscoveryChanged requires the refresh timer to be running.
                ArtNetService.Instance.DiscoveryChanged -= OnDiscoveryChanged;
                discoveryTimer.Stop();
                refreshTimer.Stop();
                await ArtNetService.Instance.StopAsync();
                StatusMessage = "Discovery stopped.";
            }
        }
        catch (Exception ex)
        {
            // A failed start or stop leaves the page in the empty state, shows the error as
            // status, and sets polling for a discovery that is not running.
            emptyStateTimer.Stop();
            emptyStateReady = true;
            RefreshEmptyState();
            refreshTimer.Stop();
            StatusMessage = ex.Message;
            UpdateNetworkPollingMode();
        }
    }

    // Called from Art-Net's thread pool thread, hops onto the UI thread before the timer is armed.
    private void OnDiscoveryChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Notifications are dropped while the page is inactive, while periodic refresh is
            // stopped, or while the coalescing timer is already armed. The armed timer's merge
            // covers them, so the 120 ms window counts from the first notification of a burst.
            if (!isActive || !refreshTimer.IsEnabled || discoveryTimer.IsEnabled)
            {
                return;
            }

            discoveryTimer.Start();
        }, DispatcherPriority.Background);
    }

    private void UpdateDevices()
    {
        // Ports are handled first, so each port has a node row before devices are placed.
        var ports = ArtNetService.Instance.GetPorts();
        var activeNodeKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var port in ports)
        {
            activeNodeKeys.Add(port.Key);
            // Ports match nodes by NodeKey. New node rows get the refresh handler so that
            // refreshing a port can drop its devices.
            var node = Nodes.FirstOrDefault(n => n.NodeKey == port.Key);
            if (node == null)
            {
                var newNode = new RdmNodeItemViewModel(port.Key, port.AddressKey, port.DisplayName);
                newNode.RefreshStarting += OnNodeRefreshStarting;
                newNode.UpdatePort(port);
                Nodes.Add(newNode);
            }
            else
            {
                node.UpdatePort(port);
            }
        }

        // Devices match rows by UID text through a lookup built from the current rows. Known rows
        // are updated in place, so selection and update state survive the merge.
        var snapshot = ArtNetService.Instance.GetDevices();
        var currentUids = new HashSet<string>(StringComparer.Ordinal);
        var maps = Devices.ToDictionary(d => d.UidText, StringComparer.Ordinal);

        foreach (var device in snapshot)
        {
            var key = device.Uid.ToString();
            currentUids.Add(key);

            if (maps.TryGetValue(key, out var entry))
            {
                entry.Update(device);
            }
            else
            {
                var row = new RdmDeviceItemViewModel(device);
                // New rows are subscribed so that their changes recompute the selection and
                // command states.
                row.PropertyChanged += OnDevicePropertyChanged;
                Devices.Add(row);
                LogService.Instance.Info(AutoUpdateLogSource, $"[vm{instanceId}] Device {row.UidText} '{row.DisplayName}' appeared on node {row.NodeName} " +
                                                              $"(universe {row.Universe}), product {(row.Product is not null ? AutoUpdateService.GetDeviceKey(row.Product) : "unknown")}, " +
                                                              $"version {(row.SoftwareVersionId == 0 ? "unknown" : Models.Firmware.FirmwareVersion.Format(row.SoftwareVersionId))}.");
            }

            // The node key of every reported device also counts as active, so its node survives
            // the cleanup below.
            activeNodeKeys.Add(RdmDeviceItemViewModel.GetNodeKey(device));
        }

        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (var i = Devices.Count - 1; i >= 0; i--)
        {
            var device = Devices[i];
            // Devices that are still updating or waiting are kept even while they are missing from
            // the snapshot. A flashing or rebooting device stops answering discovery, and dropping
            // it would lose its progress row.
            if (!currentUids.Contains(device.UidText) &&
                device.ActivityState != DeviceActivityState.Updating &&
                device.ActivityState != DeviceActivityState.WaitingForDevice)
            {
                device.PropertyChanged -= OnDevicePropertyChanged;
                Devices.RemoveAt(i);
                var parent = Nodes.FirstOrDefault(n => n.Devices.Contains(device));
                parent?.Detach(device);
                LogService.Instance.Info(AutoUpdateLogSource, $"[vm{instanceId}] Device {device.UidText} '{device.DisplayName}' disappeared from the list.");
                // The handled mark and cached log decisions are cleared, so a device that comes
                // back is evaluated and logged afresh.
                AutoUpdateService.Instance.ReleaseHandled(device.UidText);
                lastAutoUpdateDecisions.Clear();
            }
        }

        // Each remaining row moves to the node whose address key matches its node key, and that
        // node is created if none exists. Its key joins the active set, so the node is kept.
        foreach (var device in Devices)
        {
            var targetNode = GetOrCreateNode(device);
            activeNodeKeys.Add(targetNode.NodeKey);

            var currentNode = Nodes.FirstOrDefault(n => n.Devices.Contains(device));
            if (!ReferenceEquals(currentNode, targetNode))
            {
                currentNode?.Detach(device);
                targetNode.Attach(device);
            }
        }

        // A node stays while either its node key or its address key was seen in this pass.
        // Removing the selected node also clears SelectedNode.
        for (var i = Nodes.Count - 1; i >= 0; i--)
        {
            var node = Nodes[i];
            if (!activeNodeKeys.Contains(node.NodeKey) &&
                !activeNodeKeys.Contains(node.AddressKey))
            {
                if (ReferenceEquals(SelectedNode, node))
                {
                    SelectedNode = null;
                }

                Nodes.RemoveAt(i);
            }
        }

        // After the merge, the derived flags and the editor are refreshed, then auto update
        // evaluation starts without being awaited.
        RefreshEmptyState();
        RefreshSelectedProperties();

        if (AutoUpdateEnabled)
        {
            _ = EvaluateAutoUpdatesAsync();
        }
    }

    /// <summary>
    /// Checks online devices against the enabled auto update jobs. A matching device is marked as
    /// handled first, then grouped per job into one batch for the existing update pipeline,
    /// optional follow-up actions run once their device has rebooted.
    /// </summary>
    private async Task EvaluateAutoUpdatesAsync()
    {
        // The service allows one evaluation at a time. A call arriving meanwhile is skipped, and a
        // later merge or finished batch starts another.
        if (!AutoUpdateService.Instance.TryBeginEvaluation())
        {
            LogAutoUpdateDebug("Evaluation skipped, another evaluation is still running.");
            return;
        }

        // Batches are collected first and started only after EndEvaluation, so the evaluations
        // they trigger when they end are not blocked by this one.
        var pending = new List<(AutoUpdateJob Job, List<RdmDeviceItemViewModel> Devices, Models.Firmware.FirmwareImage Image)>();
        try
        {
            var enabledJobs = AutoUpdateService.Instance.Jobs.Where(job => job.IsEnabled).ToList();
            LogAutoUpdateDebug($"Evaluation started: {enabledJobs.Count} enabled job(s), {Devices.Count} device(s) in the list, " +
                               $"handled so far: {FormatHandledDevices()}.");

            if (enabledJobs.Count == 0)
            {
                return;
            }

            // Jobs run in order, and candidates are marked handled before the next job is checked,
            // so a device matched by an earlier job is rejected as already handled by later jobs
            // in the same pass.
            foreach (var job in enabledJobs)
            {
                var candidates = new List<RdmDeviceItemViewModel>();
                // Iterates a copy of the rows.
                foreach (var device in Devices.ToList())
                {
                    var rejection = GetAutoUpdateRejection(device, job);
                    if (rejection is null)
                    {
                        candidates.Add(device);
                        LogAutoUpdateDecision(device, job, $"eligible for job '{job.DeviceName}' at {Models.Firmware.FirmwareVersion.Format(device.SoftwareVersionId)} " +
                                                           $"-> {Models.Firmware.FirmwareVersion.Format(job.FirmwareVersionId)}");
                    }
                    else
                    {
                        LogAutoUpdateDecision(device, job, $"not eligible for job '{job.DeviceName}': {rejection}");
                    }
                }

                if (candidates.Count == 0)
                {
                    continue;
                }

                LogService.Instance.Info(AutoUpdateLogSource, $"[vm{instanceId}] Job '{job.DeviceName}' (key {job.DeviceKey}, target {job.FirmwareLabel} / {Models.Firmware.FirmwareVersion.Format(job.FirmwareVersionId)}) matched {candidates.Count} device(s): {string.Join(", ", candidates.Select(device => device.UidText + " at " + Models.Firmware.FirmwareVersion.Format(device.SoftwareVersionId)))}.");

                // The firmware is resolved once per job. If it is missing, the candidates stay
                // unmarked and are matched again on the next evaluation.
                var image = await AutoUpdateService.Instance.ResolveFirmwareAsync(job);
                if (image is null)
                {
                    LogService.Instance.Error(AutoUpdateLogSource, $"[vm{instanceId}] Job '{job.DeviceName}' skipped: firmware {job.FirmwareLabel} could not be resolved " +
                                                                   $"(local file '{job.LocalFirmwareFileName ?? "none"}', RDM pattern '{job.RdmUidPattern}').");
                    StatusMessage = $"Auto update: firmware {job.FirmwareLabel} for {job.DeviceName} is not available.";
                    continue;
                }

                // Marked before the batch starts so the next evaluation, triggered by the version
                // change at the end of the upload, does not match the same devices again.
                foreach (var device in candidates)
                {
                    AutoUpdateService.Instance.TryMarkHandled(device.UidText);
                }

                pending.Add((job, candidates, image));
            }
        }
        catch (Exception ex)
        {
            // An exception ends the matching pass, but batches already collected still start
            // below.
            LogService.Instance.Error(AutoUpdateLogSource, "The automatic firmware update failed", ex);
            StatusMessage = ex.Message;
        }
        finally
        {
            AutoUpdateService.Instance.EndEvaluation();
            LogAutoUpdateDebug($"Evaluation finished, {pending.Count} batch(es) queued.");
        }

        // Each batch runs on its own without being awaited; RunFtcUpdateAsync lets them overlap.
        foreach (var (job, candidates, image) in pending)
        {
            LogService.Instance.Info(AutoUpdateLogSource, $"Starting the automatic update of {candidates.Count} {job.DeviceName} device(s) to {job.FirmwareLabel}.");
            _ = RunAutoUpdateBatchAsync(job, candidates, image);
        }
    }

    /// <summary>
    /// Flashes a matched batch through the regular, independently running update pipeline and, once
    /// each device is back up, runs its follow-up actions.
    /// </summary>
    private async Task RunAutoUpdateBatchAsync(AutoUpdateJob job, IReadOnlyList<RdmDeviceItemViewModel> devices, Models.Firmware.FirmwareImage image)
    {
        try
        {
            await RunFtcUpdateAsync(devices, image);

            // Without a factory reset or a template there is nothing to follow up, and the finally
            // block still runs.
            if (!job.FactoryReset && string.IsNullOrWhiteSpace(job.TemplateId))
            {
                return;
            }

            // Followers run independently of each other, a slow one must not hold back the rest.
            await Task.WhenAll(devices
                .Where(device => device.ActivityState == DeviceActivityState.UpdateCompleted)
                .Select(device => RunAutoUpdateFollowUpSafeAsync(job, device)));
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(AutoUpdateLogSource, "The automatic firmware update batch failed", ex);
        }
        finally
        {
            // Failed or cancelled devices may be retried by the next evaluation.
            foreach (var device in devices)
            {
                // Only devices that end in UpdateCompleted stay marked as handled. All others are
                // released so they can be retried.
                if (device.ActivityState != DeviceActivityState.UpdateCompleted)
                {
                    AutoUpdateService.Instance.ReleaseHandled(device.UidText);
                }
            }

            // The next evaluation runs only while the feature is on and the page is active, and
            // may pick up devices released above.
            if (AutoUpdateEnabled && isActive)
            {
                _ = EvaluateAutoUpdatesAsync();
            }
        }
    }

    private async Task RunAutoUpdateFollowUpSafeAsync(AutoUpdateJob job, RdmDeviceItemViewModel device)
    {
        try
        {
            // False means an action failed and has already set a status on the row.
            var followUpStarted = await RunAutoUpdateFollowUpAsync(job, device);
            if (!followUpStarted)
            {
                // The follow-up did not run through, nothing else is running for this device.
                device.ActivityState = DeviceActivityState.None;
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(AutoUpdateLogSource, $"Follow-up actions of job '{job.DeviceName}' failed for device {device.UidText}.", ex);
            device.ActivityState = DeviceActivityState.None;
            device.UpdateStatus = "Follow-up failed";
        }

        // A merge afterwards drops the row if the device left the snapshot while busy, and starts
        // the next evaluation when auto update is on.
        UpdateDevices();
    }

    /// <summary>
    /// Runs the configured follow-up actions for one device, returns false when an action could
    /// not be carried out.
    /// </summary>
    private async Task<bool> RunAutoUpdateFollowUpAsync(AutoUpdateJob job, RdmDeviceItemViewModel device)
    {
        DeviceTemplateEntry? template = null;
        // The template is looked up before any action, so a missing template or missing product
        // info aborts before a factory reset is sent.
        if (!string.IsNullOrWhiteSpace(job.TemplateId))
        {
            template = TemplateService.Instance.FindById(job.TemplateId);
            if (template is null || device.Product is null)
            {
                LogService.Instance.Error(AutoUpdateLogSource, $"Device {device.UidText}: template '{job.TemplateId}' of job '{job.DeviceName}' {(template is null ? "no longer exists" : "cannot be applied without product info")}, follow-up aborted.");
                device.UpdateStatus = "Template not found";
                return false;
            }
        }

        // Marked as waiting, so UpdateDevices keeps the row through the reboot and auto update
        // rejects the device as busy.
        device.ActivityState = DeviceActivityState.WaitingForDevice;

        if (job.FactoryReset)
        {
            await CountdownAsync(device, "Factory reset in");
            device.UpdateStatus = "Factory reset";
            // A rejected reset returns false, and no template is written.
            if (!await ArtNetService.Instance.ResetToFactoryDefaultsAsync(device.Uid))
            {
                LogService.Instance.Error(AutoUpdateLogSource, $"Device {device.UidText}: factory reset after the auto update was rejected, follow-up aborted.");
                device.UpdateStatus = "Factory reset failed";
                return false;
            }

            LogService.Instance.Info(AutoUpdateLogSource, $"Device {device.UidText}: factory reset after the auto update sent.");
        }

        if (template is not null)
        {
            await CountdownAsync(device, "Applying template in");

            // After a factory reset the device has to answer again before the template is written,
            // otherwise the write would be lost.
            if (job.FactoryReset && !await WaitUntilReachableAsync(device))
            {
                LogService.Instance.Error(AutoUpdateLogSource, $"Device {device.UidText} did not answer within {RebootTimeout.TotalSeconds:F0} s after the factory reset, template not applied.");
                device.UpdateStatus = "No response after reset";
                return false;
            }

            device.UpdateStatus = $"Applying template '{template.Name}'";
            // Product is not null here, because the check above returned early when a template was
            // set without product info.
            if (!await TemplateService.WriteToDeviceAsync(device.Uid, template, device.Product!))
            {
                LogService.Instance.Error(AutoUpdateLogSource, $"Device {device.UidText}: template '{template.Name}' could not be applied after the auto update.");
                device.UpdateStatus = "Template failed";
                return false;
            }

            LogService.Instance.Info(AutoUpdateLogSource, $"Device {device.UidText}: template '{template.Name}' applied.");
        }
        else
        {
            // Only the displayed data is re read, the update already confirmed the device state.
            ArtNetService.Instance.InvalidateDeviceDetails(device.Uid);
            // Its result is not checked; the step only refreshes the displayed data.
            await ArtNetService.Instance.RefreshDeviceDetailsAsync(device.Uid);
        }

        device.ActivityState = DeviceActivityState.UpdateCompleted;
        device.UpdateStatus = "Completed";
        return true;
    }

    private static async Task CountdownAsync(RdmDeviceItemViewModel device, string prefix)
    {
        // A FollowUpDelay of 5 s shows "prefix 5 s" down to "prefix 1 s", about five seconds in
        // all. The countdown has no cancellation.
        var remaining = (int)FollowUpDelay.TotalSeconds;
        while (remaining > 0)
        {
            device.UpdateStatus = $"{prefix} {remaining} s";
            await Task.Delay(TimeSpan.FromSeconds(1));
            remaining--;
        }
    }

    private static async Task<bool> WaitUntilReachableAsync(RdmDeviceItemViewModel device)
    {
        // Checks only whether the device answers a ping, not its version. With a 2 minute timeout
        // and 1 s pauses it returns false after about two minutes of silence.
        var deadline = DateTimeOffset.UtcNow + RebootTimeout;
        device.UpdateStatus = "Waiting for device";

        while (DateTimeOffset.UtcNow < deadline)
        {
            if (await ArtNetService.Instance.PingDeviceAsync(device.Uid))
            {
                return true;
            }

            await Task.Delay(RebootPollInterval);
        }

        return false;
    }

    private static string? GetAutoUpdateRejection(RdmDeviceItemViewModel device, AutoUpdateJob job)
    {
        // The checks run in a fixed order and the first failing one gives the reason. Null means
        // the device is eligible.
        var product = device.Product;
        if (product is null)
        {
            return "no product info resolved for the RDM UID";
        }

        var key = AutoUpdateService.GetDeviceKey(product);
        // Device keys are compared case-insensitively.
        if (!string.Equals(key, job.DeviceKey, StringComparison.OrdinalIgnoreCase))
        {
            return "device key '" + key + "' does not match job key '" + job.DeviceKey + "'";
        }

        if (!device.IsConnected)
        {
            return "the device is not connected";
        }

        if (device.ActivityState != DeviceActivityState.None)
        {
            return $"the device is busy (activity state {device.ActivityState})";
        }

        if (AutoUpdateService.Instance.IsHandled(device.UidText))
        {
            return "the device was already handled in this session";
        }

        // A version id of zero means none has been reported yet, so the device is not compared
        // with the job.
        if (device.SoftwareVersionId == 0)
        {
            return "the device did not report a software version yet";
        }

        // Version ids are compared as numbers: a device at 10 with a job targeting 12 is eligible,
        // and a device at 12 or above is rejected.
        return device.SoftwareVersionId >= job.FirmwareVersionId
            ? "the device already runs " + Models.Firmware.FirmwareVersion.Format(device.SoftwareVersionId) + ", the job targets " + Models.Firmware.FirmwareVersion.Format(job.FirmwareVersionId)
            : null;
    }

    // A device is re checked on every collection change, log a decision only when it changes.
    private void LogAutoUpdateDecision(RdmDeviceItemViewModel device, AutoUpdateJob job, string decision)
    {
        // The key uses the job's device key, so jobs that share a key also share one cached
        // decision per device.
        var decisionKey = device.UidText + "|" + job.DeviceKey;
        if (lastAutoUpdateDecisions.TryGetValue(decisionKey, out var last) && last == decision)
        {
            return;
        }

        lastAutoUpdateDecisions[decisionKey] = decision;
        LogService.Instance.Debug(AutoUpdateLogSource, $"[vm{instanceId}] Device {device.UidText} '{device.DisplayName}' {decision}.");
    }

    private void LogAutoUpdateDebug(string message)
    {
        // Only an immediate repeat is suppressed; alternating messages are each logged.
        if (lastAutoUpdateSummary == message)
        {
            return;
        }

        lastAutoUpdateSummary = message;
        LogService.Instance.Debug(AutoUpdateLogSource, $"[vm{instanceId}] {message}");
    }

    private static string FormatHandledDevices()
    {
        var handled = AutoUpdateService.Instance.GetHandledDevices();
        // Returns "none" for an empty set, otherwise the handled UIDs joined with commas.
        return handled.Count == 0 ? "none" : string.Join(", ", handled);
    }

    private RdmNodeItemViewModel GetOrCreateNode(RdmDeviceItemViewModel device)
    {
        // Looks up by address key. A new node uses the device's node key as both its node key and
        // address key, and the device's node name.
        var node = Nodes.FirstOrDefault(n => n.AddressKey == device.NodeKey);
        if (node == null)
        {
            node = new RdmNodeItemViewModel(device.NodeKey, device.NodeKey, device.NodeName);
            node.RefreshStarting += OnNodeRefreshStarting;
            Nodes.Add(node);
        }

        return node;
    }

    // A node refresh resets its devices, so they are dropped from every view. The next discovery
    // sweep re adds the ones that are still there.
    private void OnNodeRefreshStarting(object? sender, EventArgs e)
    {
        if (sender is not RdmNodeItemViewModel node)
        {
            return;
        }

        foreach (var device in node.Devices.ToList())
        {
            // A device that is being flashed or is rebooting stays attached, so its update keeps
            // reporting into a visible row.
            if (device.ActivityState is DeviceActivityState.Updating or DeviceActivityState.WaitingForDevice)
            {
                continue;
            }

            // Deselecting raises one more selection refresh while the row is still subscribed. The
            // row then leaves the node and the device list, and its handled mark is released so a
            // returning device is evaluated again.
            device.IsSelected = false;
            device.PropertyChanged -= OnDevicePropertyChanged;
            node.Detach(device);
            Devices.Remove(device);
            AutoUpdateService.Instance.ReleaseHandled(device.UidText);
        }

        // Cleared so that devices which reappear have their decisions logged again.
        lastAutoUpdateDecisions.Clear();

        LogService.Instance.Info(AutoUpdateLogSource, $"[vm{instanceId}] Port '{node.NodeName}' is refreshed, its device entries were dropped.");

        RefreshEmptyState();
        RefreshSelectedProperties();
    }
}
