using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using LanteTra.Dialogs;
using LanteTra.Models.AutoUpdate;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Models.Firmware;
using LanteTra.Services;

namespace LanteTra.ViewModels;

/// <summary>
/// Manages the automatic update jobs: one job per product names the firmware to install (a local
/// copy is stored with the job) and what follows the update (factory reset, template).
/// </summary>
public sealed partial class AutoUpdateDialogViewModel : ViewModelBase
{
    private const string LogSource = "AutoUpdate";

    private readonly Action close;

    /// <summary>
    /// The job list is copied from the service once, here. After that the add and delete commands
    /// change both lists together, which keeps the rows in step with the service.
    /// </summary>
    public AutoUpdateDialogViewModel(Action close)
    {
        this.close = close;
        foreach (var job in AutoUpdateService.Instance.Jobs)
        {
            Jobs.Add(new AutoUpdateJobItemViewModel(job));
        }
    }

    public event EventHandler<NfcNotification>? NotificationRequested;

    public ObservableCollection<AutoUpdateJobItemViewModel> Jobs { get; } = [];

    /// <summary>The master switch of the automatic updates (not saved across runs).</summary>
    public bool IsEnabled
    {
        get => AutoUpdateService.Instance.IsEnabled;
        set
        {
            // An unchanged value neither writes to the service nor raises a change notification.
            if (AutoUpdateService.Instance.IsEnabled == value)
            {
                return;
            }

            AutoUpdateService.Instance.IsEnabled = value;
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    private void CloseManagement() => close();

    [RelayCommand]
    private async Task AddNewJobAsync()
    {
        var product = await SelectProductDialog.ShowSelectionAsync();
        if (product is null)
        {
            return;
        }

        // Only one job is allowed per product. A duplicate is refused before any firmware dialog
        // is shown.
        if (AutoUpdateService.Instance.FindJobFor(product) is not null)
        {
            Notify($"There is already a job for {product.DisplayName}.", NfcNotificationKind.Warning);
            return;
        }

        var job = new AutoUpdateJob
        {
            DeviceKey = AutoUpdateService.GetDeviceKey(product),
            DeviceName = product.DisplayName,
            RdmUidPattern = product.RdmUid
        };
        // The job reaches the service only after configuration succeeds, so a cancelled or failed
        // setup leaves nothing behind.
        if (!await ConfigureAsync(job, product))
        {
            return;
        }

        AutoUpdateService.Instance.Add(job);
        Jobs.Add(new AutoUpdateJobItemViewModel(job));
        Notify($"Job for {product.DisplayName} added.", NfcNotificationKind.Success);
    }

    [RelayCommand]
    private async Task EditJobAsync(AutoUpdateJobItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // A job can outlive its product in the catalogue. Without the product, neither the
        // firmware nor the template dialog can be shown.
        if (AutoUpdateService.FindProductFor(item.Job) is not { } product)
        {
            Notify($"{item.Name} is no longer in the product catalogue.", NfcNotificationKind.Error);
            return;
        }

        if (await ConfigureAsync(item.Job, product))
        {
            // The job is changed in place, so it is saved here. The row is refreshed to show the
            // new values.
            AutoUpdateService.Instance.Save();
            item.Refresh();
        }
    }

    [RelayCommand]
    private async Task DeleteJobAsync(AutoUpdateJobItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        var confirmed = await new ConfirmationDialog($"Delete the automatic update job for {item.Name}?", "Delete", "Cancel").ShowAsync();
        // A dismissed dialog (no value) counts as cancel.
        if (confirmed.HasValue && confirmed.Value)
        {
            AutoUpdateService.Instance.Remove(item.Job);
            Jobs.Remove(item);
        }
    }

    /// <summary>
    /// Asks for the firmware (and its version when a local file does not tell it), stores a local
    /// copy with the job, then asks for the follow-up actions. False when the user cancelled.
    /// </summary>
    private async Task<bool> ConfigureAsync(AutoUpdateJob job, ProductInfo product)
    {
        if (!FirmwareCatalogService.TryParseProductUid(product.RdmUid, out var productUid))
        {
            Notify($"{product.DisplayName} has no RDM product id.", NfcNotificationKind.Error);
            return false;
        }

        var image = await UpdateFirmwareDialogBase.ShowForFormFactorAsync(productUid, product.DisplayName, "Select");
        if (image is null)
        {
            return false;
        }

        // A version id of 0 means the image does not carry its version, so the user is asked for
        // it. A null answer cancels the whole configuration.
        var versionId = image.VersionId != 0 ? image.VersionId : await FirmwareVersionDialog.RequestVersionAsync(image.Name);
        if (versionId is not { } version)
        {
            return false;
        }

        // The copy is stored before the version fields are set. If storing throws, an edited job
        // keeps its previous version and label.
        try
        {
            await AutoUpdateService.Instance.StoreLocalFirmwareAsync(job, image with { VersionId = version });
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, $"Storing the firmware for {product.DisplayName} failed.", ex);
            Notify("The firmware could not be stored.", NfcNotificationKind.Error);
            return false;
        }

        job.FirmwareVersionId = version;
        job.FirmwareLabel = FirmwareVersion.Format(version);

        var reset = await new ConfirmationDialog("Reset the devices to their factory defaults after the update?", "Reset", "No").ShowAsync();
        // A dismissed dialog counts as no reset.
        job.FactoryReset = reset.HasValue && reset.Value;

        // Cancelling the template choice means no template.
        var template = await new TemplateManagerDialog(TemplateManagerMode.Apply, product, null, job.TemplateId).ShowAsync();
        job.TemplateId = template.HasValue ? template.Value?.Id : null;
        return true;
    }

    private void Notify(string message, NfcNotificationKind kind)
        => NotificationRequested?.Invoke(this, new NfcNotification("Automatic Update", message, kind));
}
