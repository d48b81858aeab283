/*
 * Runs the firmware-update section of the UI. A file command reads a .bin file into memory. A
 * start command passes those bytes to IpTesterService.Instance.UpdateFirmwareAsync, together with
 * a Progress callback and a cancellation token, and the outcome drives a six-entry step row and
 * the status fields. Progress reports are moved onto the UI thread and mapped, phase by phase, to
 * the active step. After a successful or unconfirmed update, _awaitingRestart follows the device
 * through its restart until its session is open again. That check is driven by the one-second
 * clock and by the service's restart and session events. IsUpdating gates the commands: select and
 * start run only while idle, and cancel only while updating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteTra.Services;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CalraNo.solmelor;
using CalraNo.solmelor.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>
/// The firmware section: selects a firmware image from disk and transfers it to the
/// IP-Tester. The IP-Tester applies the new firmware once the transfer is complete and
/// restarts; the section then follows the reconnect.
/// </summary>
public sealed partial class IpTesterFirmwareViewModel : IpTesterSectionViewModel
{
    private const string LogSource = "IPTester";
    private const string NoValue = "–";

    /// <summary>
    /// A new source is created for each start. CancelUpdate and OnDeactivated both cancel the
    /// current one.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Holds the whole file in memory; null means no image. HasImage and ResetSteps both decide
    /// from this field alone.
    /// </summary>
    private byte[]? _image;
    /// <summary>
    /// Set by BeginRestart. Cleared once the session is back, and again at the next start.
    /// </summary>
    private bool _awaitingRestart;
    /// <summary>
    /// UTC start time that OnClockTick subtracts from to show the elapsed time.
    /// </summary>
    private DateTime _updateStartedAt;
    /// <summary>
    /// Keeps ticking after the transfer ends, because each tick also re-checks the restart state;
    /// it stops only on failure, cancel or reconnect.
    /// </summary>
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// The step last passed to Activate; Fail marks exactly this one as failed.
    /// </summary>
    private IpTesterFirmwareStep? _currentStep;

    public override string Title => "Firmware";

    public override string IconPath => "/Assets/Gfx/Icon_Update.svg";

    public override string Description =>
        "Install a new firmware image on the IP-Tester. It restarts once the update is finished.";

    /// <summary>Raised when the section requests a user-facing notification.</summary>
    public event EventHandler<IpTesterNotification>? NotificationRequested;

    /// <summary>
    /// Steps are matched by reference and by their position in Steps, not by the number given here.
    /// </summary>
    private readonly IpTesterFirmwareStep _selectStep = new(1, "Select image", "Choose a firmware image (*.bin).");
    private readonly IpTesterFirmwareStep _sessionStep = new(2, "Open update session", "The IP-Tester prepares its staging area.");
    private readonly IpTesterFirmwareStep _transferStep = new(3, "Transfer image", "The image is sent to the IP-Tester in chunks.");
    private readonly IpTesterFirmwareStep _verifyStep = new(4, "Verify and activate", "The IP-Tester checks the image and activates it.");
    private readonly IpTesterFirmwareStep _restartStep = new(5, "Install and restart", "The IP-Tester installs the new firmware and restarts.");
    private readonly IpTesterFirmwareStep _onlineStep = new(6, "Back online", "The IP Tester is connected again.") { HasNext = false };

    [ObservableProperty] private string fileName = string.Empty;
    [ObservableProperty] private string fileSizeText = string.Empty;
    [ObservableProperty] private string fileDateText = string.Empty;
    [ObservableProperty] private string statusText = "No image selected";
    [ObservableProperty] private IBrush statusBrush = IpTesterPalette.Neutral;
    [ObservableProperty] private bool isStatusPulsing;
    [ObservableProperty] private string statusMessage = "Select a firmware file to start.";
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private string progressText = NoValue;
    [ObservableProperty] private string transferredText = NoValue;
    [ObservableProperty] private string transferredUnit = string.Empty;
    [ObservableProperty] private string elapsedText = NoValue;

    /// <summary>The update steps shown in the icon row at the top of the section.</summary>
    public IReadOnlyList<IpTesterFirmwareStep> Steps { get; }

    public bool HasImage => _image is not null;

    /// <summary>
    /// A change refreshes IsIdle and the can-execute state of all three commands.
    /// StartUpdateCommand also depends on HasImage, which raises no change event itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(SelectFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelUpdateCommand))]
    private bool isUpdating;

    public bool IsIdle => !IsUpdating;

    public IpTesterFirmwareViewModel()
    {
        // This order decides which steps Activate marks Done, Active or Pending.
        Steps =
        [
            _selectStep,
            _sessionStep,
            _transferStep,
            _verifyStep,
            _restartStep,
            _onlineStep,
        ];
        // Must run after Steps is assigned, because ResetSteps iterates over it.
        ResetSteps();

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => OnClockTick();

        // The service events may arrive off the UI thread, so the handlers post to it before
        // touching bound properties.
        IpTesterService.Instance.RestartingChanged += (_, _) =>
            Dispatcher.UIThread.Post(UpdateRestartState);
        IpTesterService.Instance.SessionChanged += (_, _) =>
            Dispatcher.UIThread.Post(UpdateRestartState);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SelectFileAsync()
    {
        // Returns null when the dialog is dismissed, and then nothing changes.
        var file = await FileDialogService.Shared.OpenFileAsync(
            null,
            "Select firmware file",
            new[] { "bin" });
        if (file is null)
            return;

        try
        {
            await using var stream = await file.OpenReadAsync();
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);

            // Steps are reset only after _image, FileName and FileSizeText are set, so the select
            // step shows Done with "name · size". Progress is reset so the previous run's result
            // disappears.
            _image = buffer.ToArray();
            FileName = file.Name;
            FileSizeText = FormatSize(_image.Length);
            FileDateText = await ReadModifiedDateAsync(file);
            ResetProgress();
            ResetSteps();
            SetStatus("Ready to update", IpTesterPalette.Pressure, false);
            StatusMessage = "Ready to transfer. Press Start update to install the image.";
            LogService.Instance.Info(LogSource, $"Firmware image '{file.Name}' loaded ({_image.Length} bytes).");
        }
        catch (Exception ex)
        {
            // A failed read also drops any image loaded earlier, so the section falls back to the
            // no-image state.
            _image = null;
            FileName = string.Empty;
            FileSizeText = string.Empty;
            FileDateText = string.Empty;
            ResetSteps();
            SetStatus("No image selected", IpTesterPalette.Neutral, false);
            StatusMessage = "The firmware file could not be read.";
            LogService.Instance.Error(LogSource, $"Failed to read the firmware file '{file.Name}'.", ex);
            Notify("Firmware", "The firmware file could not be read.", IpTesterNotificationKind.Error);
        }
        finally
        {
            // HasImage is computed and raises no event itself, so bindings and Start's can-execute
            // are refreshed here on both paths.
            OnPropertyChanged(nameof(HasImage));
            StartUpdateCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanStartUpdate))]
    private async Task StartUpdateAsync()
    {
        // An empty file passes HasImage but returns here without any status change.
        if (_image is not { Length: > 0 } image)
            return;

        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();
        // UpdateRestartState ignores this flag while IsUpdating is true, so clearing it here keeps
        // a stale restart wait from resuming afterwards.
        _awaitingRestart = false;

        ResetSteps();
        ResetProgress();
        ProgressText = "0";
        // For example, a 300 000-byte image shows "0 / 293.0" with unit "kB".
        TransferredText = $"0 / {FormatAmount(image.Length, image.Length)}";
        TransferredUnit = UnitFor(image.Length);
        _updateStartedAt = DateTime.UtcNow;
        ElapsedText = FormatElapsed(TimeSpan.Zero);
        _clock.Start();

        // ApplyProgress drops every report while this is false, so it must be set before the
        // service call.
        IsUpdating = true;
        Activate(_sessionStep);
        SetStatus("Updating", IpTesterPalette.Pressure, true);
        StatusMessage = "Opening the update session…";

        var progress = new Progress<FirmwareUpdateProgress>(Report);
        try
        {
            var result = await IpTesterService.Instance.UpdateFirmwareAsync(image, progress, _cancellation.Token);
            // Null counts as failure. Success with no error starts the restart tracking. Any other
            // combination is a rejection, reported with the error value's name.
            if (result is null)
            {
                Fail("The firmware update failed.");
                Notify("Firmware", "The firmware update failed.", IpTesterNotificationKind.Error);
            }
            else if (result.Status == ReceiveStatus.Success && result.Error == FirmwareUpdateError.None)
            {
                BeginRestart("Update completed. The IP Tester installs the new firmware and restarts; it reconnects automatically.");
                Notify("Firmware", "The firmware update completed successfully.", IpTesterNotificationKind.Success);
            }
            else
            {
                Fail($"The IP-Tester rejected the image: {result.Error}.");
                Notify("Firmware", $"The IP-Tester rejected the image: {result.Error}.", IpTesterNotificationKind.Error);
            }
        }
        catch (IpTesterFirmwareUpdateUnconfirmedException)
        {
            BeginRestart("The image was transferred, but the IP-Tester did not confirm the update. It is probably restarting; check the firmware version once it is back.");
            Notify("Firmware", "The IP-Tester did not confirm the update. Check the firmware version once it is back.", IpTesterNotificationKind.Warning);
        }
        catch (OperationCanceledException)
        {
            _clock.Stop();
            ResetSteps();
            ResetProgress();
            SetStatus("Cancelled", IpTesterPalette.Neutral, false);
            StatusMessage = "The update was cancelled and the staged image was discarded.";
            Notify("Firmware", "The firmware update was cancelled.", IpTesterNotificationKind.Warning);
        }
        catch (Exception ex)
        {
            Fail($"The firmware update failed: {ex.Message}");
            LogService.Instance.Error(LogSource, "The firmware update failed.", ex);
            Notify("Firmware", "The firmware update failed.", IpTesterNotificationKind.Error);
        }
        finally
        {
            // IsUpdating must be false before the call below. UpdateRestartState returns early
            // while updating, so the call inside BeginRestart has no effect on this path.
            IsUpdating = false;
        }

        UpdateRestartState();
    }

    private bool CanStartUpdate() => IsIdle && HasImage;

    [RelayCommand(CanExecute = nameof(IsUpdating))]
    private void CancelUpdate()
    {
        // Only signals the token. The visible reset happens in StartUpdateAsync once the service
        // throws OperationCanceledException.
        StatusMessage = "Cancelling…";
        _cancellation?.Cancel();
    }

    public override void OnActivated()
    {
        // Re-evaluates a pending restart whenever the section is shown again.
        UpdateRestartState();
    }

    public override void OnDeactivated()
    {
        // Leaving the section aborts a running transfer.
        if (IsUpdating)
            _cancellation?.Cancel();
    }

    private void Report(FirmwareUpdateProgress value)
    {
        // Applies the report directly on the UI thread, and otherwise posts it there.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyProgress(value);
            return;
        }

        Dispatcher.UIThread.Post(() => ApplyProgress(value));
    }

    private void ApplyProgress(FirmwareUpdateProgress value)
    {
        // Reports that arrive after the run has ended are ignored, so they cannot overwrite the
        // final state.
        if (!IsUpdating)
            return;

        // For example, 150 000 of 300 000 bytes gives 50 and the text "50". A zero total gives 0
        // and leaves the transferred text unchanged.
        var percent = value.Total > 0
            ? Math.Clamp(value.Transferred * 100d / value.Total, 0d, 100d)
            : 0d;
        ProgressPercent = percent;
        ProgressText = $"{percent:0}";
        if (value.Total > 0)
        {
            // Both numbers use the total as their unit reference: 512 000 of 2 097 152 bytes shows
            // "0.5 / 2.0" in MB.
            TransferredText = $"{FormatAmount(value.Transferred, value.Total)} / {FormatAmount(value.Total, value.Total)}";
            TransferredUnit = UnitFor(value.Total);
        }

        switch (value.Phase)
        {
            case FirmwareUpdatePhase.OpeningSession:
                Activate(_sessionStep);
                StatusMessage = "Opening the update session…";
                break;
            case FirmwareUpdatePhase.Transferring:
                Activate(_transferStep);
                _transferStep.HasProgress = true;
                _transferStep.Progress = percent;
                _transferStep.Detail = $"{FormatSize(value.Transferred)} of {FormatSize(value.Total)} transferred";
                StatusMessage = "Transferring the image…";
                break;
            case FirmwareUpdatePhase.Verifying:
                _transferStep.Detail = $"{FormatSize(value.Total)} transferred";
                Activate(_verifyStep);
                StatusMessage = "Verifying and activating the image…";
                break;
            // Completed, Aborting and Aborted only change the message; the step row stays as it
            // was.
            case FirmwareUpdatePhase.Completed:
                StatusMessage = "Update completed.";
                break;
            case FirmwareUpdatePhase.Aborting:
                StatusMessage = "Aborting the update session…";
                break;
            case FirmwareUpdatePhase.Aborted:
                StatusMessage = "The update session was aborted.";
                break;
        }
    }

    private void Activate(IpTesterFirmwareStep step)
    {
        // For example, _verifyStep is at index 3, so steps 0–2 become Done, 3 Active and 4–5
        // Pending. A step not in the list gives -1, and every step becomes Pending.
        var index = IndexOf(step);
        for (var i = 0; i < Steps.Count; i++)
        {
            Steps[i].State = i < index
                ? IpTesterFirmwareStepState.Done
                : i == index
                    ? IpTesterFirmwareStepState.Active
                    : IpTesterFirmwareStepState.Pending;
        }

        _currentStep = step;
    }

    private int IndexOf(IpTesterFirmwareStep step)
    {
        for (var i = 0; i < Steps.Count; i++)
        {
            if (ReferenceEquals(Steps[i], step))
                return i;
        }

        return -1;
    }

    private void Fail(string message)
    {
        _clock.Stop();
        // Only the current step is marked failed, with the message as its detail; the other steps
        // keep their states.
        if (_currentStep is { } step)
        {
            step.State = IpTesterFirmwareStepState.Failed;
            step.Detail = message;
        }

        SetStatus("Failed", IpTesterPalette.Alert, false);
        StatusMessage = message;
    }

    private void ResetSteps()
    {
        foreach (var step in Steps)
            step.Reset();

        _currentStep = null;
        // With an image loaded, the row starts with the select step already done; without one,
        // that step is the active one.
        if (_image is not null)
        {
            _selectStep.State = IpTesterFirmwareStepState.Done;
            _selectStep.Detail = $"{FileName}  ·  {FileSizeText}";
            return;
        }

        _selectStep.State = IpTesterFirmwareStepState.Active;
    }

    private void ResetProgress()
    {
        ProgressPercent = 0d;
        ProgressText = NoValue;
        TransferredText = NoValue;
        TransferredUnit = string.Empty;
        ElapsedText = NoValue;
    }

    private void SetStatus(string text, IBrush brush, bool pulsing)
    {
        StatusText = text;
        StatusBrush = brush;
        IsStatusPulsing = pulsing;
    }

    private void BeginRestart(string message)
    {
        // Progress is forced to 100 even if the last report was lower, because the transfer is
        // treated as finished.
        ProgressPercent = 100d;
        ProgressText = "100";
        _transferStep.Progress = 100d;
        _awaitingRestart = true;
        Activate(_restartStep);
        SetStatus("Restarting", IpTesterPalette.Help, true);
        StatusMessage = message;
        UpdateRestartState();
    }

    private void UpdateRestartState()
    {
        // Nothing to track unless a restart is pending and no transfer is running.
        if (!_awaitingRestart || IsUpdating)
            return;

        var service = IpTesterService.Instance;
        // An open session while no restart is flagged means the device is back: all steps become
        // Done and the clock stops.
        if (service.IsSessionOpen && !service.IsDeviceRestarting)
        {
            _awaitingRestart = false;
            _clock.Stop();
            _restartStep.Detail = "The new firmware was installed.";
            _onlineStep.Detail = "The IP Tester restarted and is connected again.";
            foreach (var step in Steps)
                step.State = IpTesterFirmwareStepState.Done;

            _currentStep = null;
            SetStatus("Completed", IpTesterPalette.Ok, false);
            StatusMessage = "The IP Tester runs the new firmware.";
            LogService.Instance.Info(LogSource, "The IP Tester is back after the firmware update.");
            return;
        }

        // Truncated to whole seconds, so 12.8 s shows as 12.
        var seconds = (int)service.RestartElapsed.TotalSeconds;
        if (service.IsDeviceRestarting)
        {
            _restartStep.Detail = service.IsRestartProbing
                ? $"Restarting, waiting for the IP Tester to answer… ({seconds} s)"
                : $"Installing the new firmware… ({seconds} s)";
            return;
        }

        // The restart has ended but the session is not open yet, so the online step becomes active
        // and the text depends on whether a connection exists.
        _restartStep.State = IpTesterFirmwareStepState.Done;
        Activate(_onlineStep);
        _onlineStep.Detail = service.IsConnected
            ? "The IP Tester answered, opening the session…"
            : "Waiting for the IP Tester. Reconnect it if it does not come back.";
        SetStatus("Reconnecting", IpTesterPalette.Help, true);
    }

    private void OnClockTick()
    {
        // Also re-checks the restart state, which keeps the restart detail's seconds counter
        // current each second.
        ElapsedText = FormatElapsed(DateTime.UtcNow - _updateStartedAt);
        UpdateRestartState();
    }

    private void Notify(string title, string message, IpTesterNotificationKind kind)
    {
        // Nothing is raised when no handler is attached.
        NotificationRequested?.Invoke(this, new IpTesterNotification(title, message, kind));
    }

    private static async Task<string> ReadModifiedDateAsync(IStorageFile file)
    {
        try
        {
            var properties = await file.GetBasicPropertiesAsync();
            // Shown in local time as day.month.year hours:minutes. Any error or missing date gives
            // an empty string.
            return properties.DateModified is { } modified
                ? $"{modified.LocalDateTime:dd.MM.yyyy HH:mm}"
                : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// For example, 1 572 864 bytes gives "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes) => $"{FormatAmount(bytes, bytes)} {UnitFor(bytes)}";

    private static string FormatAmount(long bytes, long reference)
    {
        // The unit is chosen from the reference, not from the value, so a small amount can be
        // shown in MB next to a large total.
        if (reference < 1024L * 1024L)
            return $"{bytes / 1024d:0.0}";

        return $"{bytes / (1024d * 1024d):0.0}";
    }

    private static string UnitFor(long reference) => reference < 1024L * 1024L ? "kB" : "MB";

    /// <summary>
    /// Minutes are not wrapped at an hour, so 3725 s shows as "62:05".
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) => $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
}
