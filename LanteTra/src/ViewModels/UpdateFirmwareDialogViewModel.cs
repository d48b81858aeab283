using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CalraNo.telrebex.RDM;
using CalraNo.evvera;
using LanteTra.Models.Firmware;
using LanteTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>
/// View model for the dialog that selects and retrieves firmware for updating a device.
/// </summary>
public sealed partial class UpdateFirmwareDialogViewModel : ObservableObject
{
    private const string LogSource = "UpdateFirmwareDialogViewModel";

    /// <summary>
    /// Index of the local file tab in the dialog's tab control; the cloud tab is assumed to come
    /// before it.
    /// </summary>
    private const int LocalFileTabIndex = 1;

    private readonly RdmUid uid;
    private readonly Action<FirmwareImage?> close;

    [ObservableProperty]
    private FirmwareInfo? selectedFirmware;

    /// <summary>
    /// Collects the released firmwares offered for the device.
    /// </summary>
    public ObservableCollection<FirmwareInfo> Firmwares { get; } = [];

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private bool hasCloudFirmware;

    [ObservableProperty]
    private int selectedTabIndex;

    private bool isLocalFileOnly;
    public bool IsLocalFileOnly
    {
        get => isLocalFileOnly;
        set
        {
            // SetProperty returns false when the value is unchanged, so ShowCloudTab is not
            // re-raised and the tab is not forced again on a repeated assignment.
            if (!SetProperty(ref isLocalFileOnly, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowCloudTab));
            if (value)
            {
                // Forcing the local tab keeps the hidden cloud tab from staying selected once it
                // is no longer shown.
                SelectedTabIndex = LocalFileTabIndex;
            }
        }
    }

    public bool ShowCloudTab => !IsLocalFileOnly;

    public string ModelDescription { get; }

    /// <summary>
    /// Holds the bytes of the chosen local file. When it is set, Update sends it instead of the
    /// cloud selection, and it is cleared whenever a cloud firmware is selected.
    /// </summary>
    private byte[]? localFileData;

    [ObservableProperty]
    private string confirmButtonText = "Update";

    [ObservableProperty]
    private string releaseNote = string.Empty;

    [ObservableProperty]
    private string localFile = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string cloudUnavailableMessage = string.Empty;

    /// <summary>
    /// Creates the firmware update dialog for the specified device model.
    /// </summary>
    /// <param name="uid">RDM unique identifier of the device.</param>
    /// <param name="modelDescription">Displayed model description.</param>
    /// <param name="close">Callback invoked with the firmware image, or <see langword="null"/> when the dialog is cancelled.</param>
    public UpdateFirmwareDialogViewModel(RdmUid uid, string modelDescription, Action<FirmwareImage?> close)
    {
        this.uid = uid;
        this.close = close;
        ModelDescription = modelDescription;
    }

    /// <summary>
    /// Gets whether an update can be started from either the cloud selection or a local firmware file.
    /// </summary>
    public bool CanUpdate => SelectedFirmware is not null || localFileData is not null;

    /// <summary>
    /// Gets whether the cloud tab should show the unavailable notice instead of its content.
    /// </summary>
    public bool ShowCloudUnavailable => !IsBusy && !HasCloudFirmware;

    /// <summary>
    /// Gets whether the cloud tab content should be displayed.
    /// </summary>
    public bool ShowCloudContent => !ShowCloudUnavailable;

    /// <summary>
    /// Raises property changes for the cloud availability bindings.
    /// </summary>
    private void NotifyCloudAvailabilityChanged()
    {
        OnPropertyChanged(nameof(ShowCloudUnavailable));
        OnPropertyChanged(nameof(ShowCloudContent));
    }

    /// <summary>
    /// Discards a previously read local file when a cloud firmware is selected.
    /// </summary>
    partial void OnSelectedFirmwareChanged(FirmwareInfo? value)
    {
        // A null selection leaves the local file in place. SelectFileAsync sets SelectedFirmware
        // to null after reading a file, and clearing the file here would discard it.
        if (value is not null)
        {
            localFileData = null;
            LocalFile = string.Empty;
        }

        OnPropertyChanged(nameof(CanUpdate));
        // Both commands read the selection in their CanExecute, so they must be re-queried on
        // every change.
        UpdateCommand.NotifyCanExecuteChanged();
        SaveFirmwareCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyCloudAvailabilityChanged();
    }

    partial void OnHasCloudFirmwareChanged(bool value)
    {
        NotifyCloudAvailabilityChanged();
    }

    /// <summary>
    /// Loads the firmware catalogue for the device model and lists the released versions.
    /// </summary>
    public async Task LoadAsync()
    {
        // In local-only mode the cloud is never queried and the dialog goes straight to the file
        // tab.
        if (IsLocalFileOnly)
        {
            HasCloudFirmware = false;
            SelectedTabIndex = LocalFileTabIndex;
            return;
        }

        IsBusy = true;
        StatusMessage = "Loading firmware versions...";

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the bound collection and
            // properties below require.
            var article = await FirmwareCatalogService.Instance.GetArticleAsync(uid).ConfigureAwait(true);
            Firmwares.Clear();
            // The article may be null; the ReleaseNote fallback below handles that case, and
            // GetReleasedFirmwares receives it as is.
            foreach (var firmware in FirmwareCatalogService.Instance.GetReleasedFirmwares(article))
            {
                Firmwares.Add(firmware);
            }

            ReleaseNote = article?.ReleaseNote ?? string.Empty;
            // The first released entry is preselected, which also clears any local file through
            // OnSelectedFirmwareChanged.
            SelectedFirmware = Firmwares.Count > 0 ? Firmwares[0] : null;
            HasCloudFirmware = Firmwares.Count > 0;
            CloudUnavailableMessage = HasCloudFirmware
                ? string.Empty
                : "No firmware is available for this device in the BELRITO Cloud. This can happen when " +
                  "no firmware has been published yet or when the device is offline. If you already " +
                  "have a firmware file, select it on the local file tab instead.";
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Loading the firmware catalogue failed", ex);
            // Any failure, including a network error, leaves the cloud tab showing the notice
            // instead of an error dialog.
            HasCloudFirmware = false;
            CloudUnavailableMessage = "The firmware catalogue could not be loaded, so no cloud firmware is available for " +
                                      "this device. Please check your internet connection, or select a local firmware " +
                                      "file on the local file tab instead.";
            StatusMessage = string.Empty;
        }
        finally
        {
            // Clearing busy last lets ShowCloudUnavailable be evaluated against the final
            // HasCloudFirmware value.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Switches to the local file tab.
    /// </summary>
    [RelayCommand]
    private void ShowLocalFileTab()
    {
        SelectedTabIndex = LocalFileTabIndex;
    }

    /// <summary>
    /// Opens a file dialog and reads the selected firmware image.
    /// </summary>
    [RelayCommand]
    private async Task SelectFileAsync()
    {
        var file = await FileDialogService.Shared.OpenFileAsync(null, "Select firmware file", null, null);
        // A null result means the user cancelled the picker, and the current selection stays
        // unchanged.
        if (file is null)
        {
            return;
        }

        try
        {
            await using var stream = await file.OpenReadAsync();
            await using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);

            // The whole file is buffered in memory so the stream can be disposed before the dialog
            // closes with the image.
            localFileData = buffer.ToArray();
            LocalFile = file.Name;
            // Set after localFileData so that OnSelectedFirmwareChanged, which sees null, keeps
            // the newly read file.
            SelectedFirmware = null;
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Reading the firmware file failed", ex);
            // A failed read drops any previously chosen file, so Update cannot send stale data.
            localFileData = null;
            LocalFile = string.Empty;
            StatusMessage = "The selected firmware file could not be read.";
        }

        // Runs on both success and failure, because localFileData changes without raising any
        // notification.
        OnPropertyChanged(nameof(CanUpdate));
        UpdateCommand.NotifyCanExecuteChanged();
        SaveFirmwareCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Saves the selected cloud firmware to a user-selected file without updating the device.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveFirmware))]
    private async Task SaveFirmwareAsync()
    {
        if (SelectedFirmware is not { } firmware)
        {
            return;
        }

        // Example: a version label "1.2.3" with extension ".bin" suggests "1.2.3.bin".
        var suggestedName = firmware.BelritoFirmwareRDMSoftwareVersionLabel + firmware.FileExtension;
        var target = await FileDialogService.Shared.SaveFileAsync(
            null, "Save update file", suggestedName, null, null);
        if (target is null)
        {
            return;
        }

        try
        {
            // The firmware is downloaded only after a target has been chosen, so cancelling the
            // save dialog costs no download.
            var raw = await RetrieveAsync(firmware);
            await using var output = await target.OpenWriteAsync();
            await output.WriteAsync(raw);
            StatusMessage = $"Firmware saved as '{target.Name}'.";
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Saving the firmware failed", ex);
            StatusMessage = "The firmware could not be saved.";
        }
    }

    /// <summary>Indicates whether the selected cloud firmware can be saved.</summary>
    private bool CanSaveFirmware() => SelectedFirmware is not null;

    /// <summary>
    /// Retrieves the firmware either from the local file or from the cloud catalogue
    /// and closes the dialog with the resulting firmware image.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private async Task UpdateAsync()
    {
        // A local file takes precedence. It is only set while SelectedFirmware is null, so both
        // are never set together.
        if (localFileData is { } localData)
        {
            close(new FirmwareImage(localData, LocalFile));
            return;
        }

        if (SelectedFirmware is not { } firmware)
        {
            return;
        }

        try
        {
            var raw = await RetrieveAsync(firmware);
            // close is called only on success. On failure the dialog stays open with the status
            // message so the user can retry or cancel.
            close(firmware.ToImage(raw));
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Retrieving the firmware failed", ex);
            StatusMessage = "The firmware could not be downloaded.";
        }
    }

    /// <summary>
    /// Cancels the dialog.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        close(null);
    }

    /// <summary>
    /// Retrieves the firmware payload of a cloud firmware with UI progress indication.
    /// </summary>
    /// <param name="firmware">Firmware to retrieve.</param>
    /// <returns>The <b>Raw</b> payload.</returns>
    private async Task<byte[]> RetrieveAsync(FirmwareInfo firmware)
    {
        IsBusy = true;
        Progress = 0;
        StatusMessage = $"Preparing firmware {firmware.BelritoFirmwareRDMSoftwareVersionLabel}...";

        try
        {
            // Progress<T> captures the current synchronization context, so progress callbacks
            // update the bound property on the UI thread.
            var progress = new Progress<double>(value => Progress = value);
            return await FirmwareCatalogService.Instance.RetrieveFirmwareAsync(firmware, progress).ConfigureAwait(true);
        }
        finally
        {
            // Busy is cleared even when the download throws. The caller still receives the
            // exception.
            IsBusy = false;
        }
    }
}
