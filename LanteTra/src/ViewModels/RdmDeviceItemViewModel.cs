/*
 * Holds the view state for one RDM device reached through an Art-Net node. The constructor and
 * Update copy snapshot details into observable properties. Editing commands send writes through
 * ArtNetService and then ask it to refresh the device's details. Partial change hooks raise the
 * derived flags such as CanEdit and IsUpdatingFirmware. For a firmware update, the caller passes a
 * cancellation source to BeginUpdate and later calls EndUpdate. While the update or the wait for
 * the device lasts, snapshots change only NodeName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Data;
using CalraNo.telrebex.RDM;
using LanteTra.Dialogs;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

public sealed partial class RdmDeviceItemViewModel : ViewModelBase
{
    /// <summary>
    /// WriteAsync waits this long after a factory reset is acknowledged, then invalidates and
    /// refreshes the device details.
    /// </summary>
    private static readonly TimeSpan FactoryResetSettleDelay = TimeSpan.FromSeconds(2);

    [ObservableProperty]
    private string nodeName = string.Empty;

    [ObservableProperty]
    private string deviceLabel = string.Empty;

    [ObservableProperty]
    private string dmxStartAddress = string.Empty;

    [ObservableProperty]
    private string dmxMode = string.Empty;

    [ObservableProperty]
    private bool isEditingLabel;

    [ObservableProperty]
    private string labelEditValue = string.Empty;

    [ObservableProperty]
    private string softwareVersion = string.Empty;

    [ObservableProperty]
    private FirmwareUpdateState firmwareState;

    [ObservableProperty]
    private bool isIdentifying;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string updateStatus = string.Empty;

    [ObservableProperty]
    private double updateProgress;

    [ObservableProperty]
    private DeviceActivityState activityState;

    [ObservableProperty]
    private bool isConnected = true;

    /// <summary>
    /// BeginUpdate sets this and EndUpdate clears it; the caller owns the source. AbortUpdate needs
    /// it to be non-null and the state to be Updating.
    /// </summary>
    private CancellationTokenSource? updateCancellation;

    /// <summary>
    /// A blank label or a lone "-" counts as unknown.
    /// </summary>
    public bool IsSoftwareVersionKnown => !string.IsNullOrWhiteSpace(SoftwareVersion) && SoftwareVersion != "-";

    public bool IsUpdatingFirmware => ActivityState == DeviceActivityState.Updating;

    public bool IsWaitingForDevice => ActivityState == DeviceActivityState.WaitingForDevice;

    public bool IsUpdateCompleted => ActivityState == DeviceActivityState.UpdateCompleted;

    /// <summary>
    /// WaitingForDevice and Updating block editing, as do a busy item and a disconnected one. The
    /// IsBusy, ActivityState and IsConnected hooks raise the change through NotifyCanEditChanged.
    /// </summary>
    public bool CanEdit => IsConnected && !IsBusy && ActivityState is
        DeviceActivityState.Idle or
        DeviceActivityState.UpdateCompleted;

    /// <summary>
    /// CanEditPersonality is built on CanEdit, so both are raised together.
    /// </summary>
    private void NotifyCanEditChanged()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanEditPersonality));
    }

    partial void OnNodeNameChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
    }

    /// <summary>
    /// DeviceLabel is one of DisplayName's fallbacks, so a new label may change the shown name.
    /// </summary>
    partial void OnDeviceLabelChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
    }

    partial void OnSoftwareVersionChanged(string value)
    {
        OnPropertyChanged(nameof(IsSoftwareVersionKnown));
    }

    partial void OnIsIdentifyingChanged(bool value)
    {
        OnPropertyChanged(nameof(IdentifyCaption));
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyCanEditChanged();
    }

    /// <summary>
    /// CanAbortUpdate reads IsUpdatingFirmware, so the abort command's availability is re-queried
    /// on every state change.
    /// </summary>
    partial void OnActivityStateChanged(DeviceActivityState value)
    {
        OnPropertyChanged(nameof(IsUpdatingFirmware));
        OnPropertyChanged(nameof(IsWaitingForDevice));
        OnPropertyChanged(nameof(IsUpdateCompleted));
        NotifyCanEditChanged();
        AbortUpdateCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsConnectedChanged(bool value)
    {
        NotifyCanEditChanged();
    }

    /// <summary>
    /// Holds the last id passed to EvaluateFirmwareState, starting at 0. A first snapshot reporting
    /// 0 therefore changes nothing. Async results for an older id are dropped by comparing against
    /// it.
    /// </summary>
    private uint evaluatedSoftwareVersionId;

    /// <summary>
    /// Used only when no catalog Product is known. It is compared by reference, so only a new list
    /// instance raises notifications.
    /// </summary>
    private IReadOnlyList<DmxPersonality> reportedPersonalities = Array.Empty<DmxPersonality>();
    private DmxPersonality? selectedPersonality;
    /// <summary>
    /// True while SyncSelectedPersonality assigns SelectedPersonality, so the setter does not send
    /// that value back to the device.
    /// </summary>
    private bool isSynchronizing;

    public const string PendingValueText = "…";

    /// <summary>
    /// InvalidateDmxValues sets this flag after a factory reset is acknowledged. While it is set,
    /// ApplyDetails keeps the placeholder text. WriteAsync clears it just before requesting the
    /// refresh.
    /// </summary>
    private bool isDmxRefreshPending;

    /// <summary>
    /// Selects the entry whose Id equals Personality, or null when none matches. The finally block
    /// clears the flag even if the setter throws.
    /// </summary>
    private void SyncSelectedPersonality()
    {
        isSynchronizing = true;

        try
        {
            SelectedPersonality = AvailablePersonalities.FirstOrDefault(entry => entry.Id == Personality);
        }
        finally
        {
            isSynchronizing = false;
        }
    }

    public void BeginUpdate(CancellationTokenSource cancellation)
    {
        updateCancellation = cancellation;
        AbortUpdateCommand.NotifyCanExecuteChanged();
    }

    public void EndUpdate()
    {
        updateCancellation = null;
        AbortUpdateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Cancels the source given to BeginUpdate. EndUpdate is still required to clear the field and
    /// disable the command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAbortUpdate))]
    private void AbortUpdate()
    {
        if (updateCancellation is null)
            return;

        UpdateStatus = "Aborting";
        updateCancellation.Cancel();
    }

    private bool CanAbortUpdate() =>
        updateCancellation is not null && IsUpdatingFirmware;

    /// <summary>
    /// Product is resolved once from the UID and never changes afterwards. NodeKey combines the
    /// node IP with the universe.
    /// </summary>
    public RdmDeviceItemViewModel(ArtNetDeviceSnapshot snapshot)
    {
        Uid = snapshot.Uid;
        NodeName = snapshot.NodeName;
        NodeKey = GetNodeKey(snapshot);
        Universe = snapshot.Universe;
        Product = ResolveProduct(snapshot.Uid);
        ApplyDetails(snapshot);
    }

    public RdmUid Uid { get; }

    public ProductInfo? Product { get; }

    public Avalonia.Media.Imaging.Bitmap? ProductImage => Product?.Image ?? ProductImageLocator.GetImageByRdmUid(UidText);

    public string ProductName => Product?.DisplayName ?? string.Empty;

    /// <summary>
    /// The name is chosen in this order: catalog product name, then the cached RDM product name for
    /// the UID bytes, then the device label, then "Unknown Device".
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(ProductName))
                return ProductName;

            // The UID is written into 6 bytes because both lookup services take a byte array.
            var uidBytes = new byte[6];
            Uid.WriteTo(uidBytes);

            var cachedName = RdmProductNameService.Instance.FindName(uidBytes);
            if (cachedName is not null)
                return cachedName;

            if (!string.IsNullOrWhiteSpace(DeviceLabel))
                return DeviceLabel;

            return "Unknown Device";
        }
    }

    private static ProductInfo? ResolveProduct(RdmUid uid)
    {
        var uidBytes = new byte[6];
        uid.WriteTo(uidBytes);
        return ProductInfoService.Instance.FindByRdmUid(uidBytes);
    }

    public string NodeKey { get; }

    public static string GetNodeKey(ArtNetDeviceSnapshot snapshot) =>
        ArtNetPortSnapshot.BuildAddressKey(snapshot.NodeIP, snapshot.Universe);

    public ushort Universe { get; }

    public string UidText => Uid.ToString();

    public string IdentifyCaption => IsIdentifying ? "Identify Off" : "Identify";

    public ushort DeviceModelId { get; private set; }

    public uint SoftwareVersionId { get; private set; }

    public bool ReportsFtcSupport
    {
        get; private set;
    }

    /// <summary>
    /// When a catalog product is known, its flag wins over what the device reports.
    /// </summary>
    public bool SupportsFtc => Product?.SupportsFTC ?? ReportsFtcSupport;

    /// <summary>
    /// A group update needs a non-empty list in which every device supports FTC. Every device must
    /// also match the first one's manufacturer id, DeviceModelId and Product. For example, two
    /// devices from one manufacturer with model ids 3 and 4 return false.
    /// </summary>
    public static bool CanUpdateTogether(IReadOnlyList<RdmDeviceItemViewModel> devices)
    {
        if (devices.Count == 0 || !devices.All(d => d.SupportsFtc))
            return false;

        var first = devices[0];

        return devices.All(d =>
            d.Uid.ManufacturerId == first.Uid.ManufacturerId &&
            d.DeviceModelId == first.DeviceModelId &&
            d.Product == first.Product);
    }

    /// <summary>
    /// NodeName always follows the snapshot. During Updating or WaitingForDevice, every other field
    /// keeps its value until the state moves on.
    /// </summary>
    public void Update(ArtNetDeviceSnapshot snapshot)
    {
        NodeName = snapshot.NodeName;

        if (ActivityState is DeviceActivityState.Updating or
            DeviceActivityState.WaitingForDevice)
        {
            return;
        }

        ApplyDetails(snapshot);
    }

    /// <summary>
    /// When Details is null, only IsConnected changes.
    /// </summary>
    private void ApplyDetails(ArtNetDeviceSnapshot snapshot)
    {
        IsConnected = snapshot.IsConnected;

        var details = snapshot.Details;
        if (details is null)
            return;

        DeviceLabel = details.DeviceLabel;
        SoftwareVersion = details.SoftwareVersionLabel;
        DeviceModelId = details.DeviceModelId;
        SoftwareVersionId = details.SoftwareVersionId;

        // ReportsFtcSupport raises no notification of its own, so SupportsFtc is raised here, and
        // only when the value actually differs.
        if (ReportsFtcSupport != details.SupportsFtc)
        {
            ReportsFtcSupport = details.SupportsFtc;
            OnPropertyChanged(nameof(SupportsFtc));
        }

        EvaluateFirmwareState(details.SoftwareVersionId);

        // Reported personalities are adopted only without a catalog product, because
        // AvailablePersonalities prefers the product's list.
        if (Product is null && details.Personalities is { } personalities && !ReferenceEquals(personalities, reportedPersonalities))
        {
            reportedPersonalities = personalities;
            OnPropertyChanged(nameof(AvailablePersonalities));
            OnPropertyChanged(nameof(CanEditPersonality));
        }

        // After an acknowledged factory reset, the placeholders stay until WriteAsync clears the
        // flag.
        if (isDmxRefreshPending)
            return;

        // ushort.MaxValue means no start address. In that case the text becomes "-" and
        // HasDmxStartAddress is false.
        HasDmxStartAddress = details.DmxStartAddress != ushort.MaxValue;
        DmxStartAddress = HasDmxStartAddress
            ? details.DmxStartAddress.ToString()
            : "-";
        DmxMode = ResolvePersonalityName(details);

        // Personality must be set before the sync, which matches against it. The sync runs
        // guarded, so no write is sent.
        Personality = details.Personality;
        SyncSelectedPersonality();
    }

    /// <summary>
    /// Prefers the name of the matching available personality and falls back to the DmxMode text
    /// from details.
    /// </summary>
    private string ResolvePersonalityName(ArtNetDeviceDetails details)
    {
        var selected = AvailablePersonalities.FirstOrDefault(entry => entry.Id == details.Personality);
        if (!string.IsNullOrWhiteSpace(selected?.Name))
            return selected.Name;

        return details.DmxMode;
    }

    /// <summary>
    /// An unchanged id is skipped, and 0 sets None at once. Any other id starts a catalog lookup
    /// that is not awaited.
    /// </summary>
    private void EvaluateFirmwareState(uint softwareVersionId)
    {
        if (softwareVersionId == evaluatedSoftwareVersionId)
            return;

        evaluatedSoftwareVersionId = softwareVersionId;

        if (softwareVersionId == 0)
        {
            FirmwareState = FirmwareUpdateState.None;
            return;
        }

        _ = EvaluateFirmwareStateAsync(softwareVersionId);
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context before FirmwareState is set. If id 5 is
    /// still pending when id 6 arrives, 5's late result fails the check below and is discarded.
    /// </summary>
    private async Task EvaluateFirmwareStateAsync(uint softwareVersionId)
    {
        var state = await FirmwareCatalogService.Instance
            .EvaluateStateAsync(Uid, softwareVersionId)
            .ConfigureAwait(true);

        if (softwareVersionId != evaluatedSoftwareVersionId)
            return;

        FirmwareState = state;
    }

    [RelayCommand]
    private Task ToggleIdentifyAsync() => SetIdentifyAsync(!IsIdentifying);

    /// <summary>
    /// Identify shares the IsBusy gate with writes, so a call while busy does nothing.
    /// IsIdentifying changes only when the service reports success.
    /// </summary>
    public async Task SetIdentifyAsync(bool target)
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            var updated = await ArtNetService.Instance.SetIdentifyAsync(Uid, target);

            if (updated)
                IsIdentifying = target;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public byte Personality { get; private set; }

    public bool HasDmxStartAddress { get; private set; }

    public IReadOnlyList<DmxPersonality> AvailablePersonalities =>
        Product?.DmxPersonalities ?? reportedPersonalities;

    public bool CanEditPersonality => CanEdit && AvailablePersonalities.Count > 0;

    /// <summary>
    /// A user choice sends SetPersonalityAsync without awaiting it. Nothing is sent for a null or
    /// unchanged value, during a sync, or when the Id already equals Personality. Personality
    /// itself changes only in ApplyDetails or InvalidateDmxValues.
    /// </summary>
    public DmxPersonality? SelectedPersonality
    {
        get => selectedPersonality;
        set
        {
            if (!SetProperty(ref selectedPersonality, value) || isSynchronizing || value is null)
                return;

            if (value.Id == Personality)
                return;

            _ = SetPersonalityAsync((byte)value.Id);
        }
    }

    [RelayCommand]
    private void BeginEditLabel()
    {
        if (!CanEdit)
            return;

        LabelEditValue = DeviceLabel;
        IsEditingLabel = true;
    }

    [RelayCommand]
    private void CancelEditLabel()
    {
        IsEditingLabel = false;
        LabelEditValue = string.Empty;
    }

    /// <summary>
    /// The editor closes before the write is sent. A label that is unchanged after trimming sends
    /// nothing. A null edit value is treated as empty.
    /// </summary>
    [RelayCommand]
    private async Task CommitLabelAsync()
    {
        if (!IsEditingLabel)
            return;

        var requested = LabelEditValue?.Trim() ?? string.Empty;
        IsEditingLabel = false;

        if (requested == DeviceLabel)
            return;

        await SetDeviceLabelAsync(requested);
    }

    [RelayCommand]
    private async Task EditStartAddressAsync()
    {
        if (!CanEdit)
            return;

        // Non-numeric text such as "-" or the pending "…" seeds the dialog with 1. Any value is
        // clamped into the range 1 to 512.
        var parsed = ushort.TryParse(DmxStartAddress, out var current) ? current : (ushort)1;
        var dialog = new NumericInputDialog(
            Math.Clamp(parsed, (ushort)1, (ushort)512),
            1,
            512,
            "DMX start address");

        var result = await dialog.ShowAsync();
        // A write is sent only when the dialog returns a value.
        if (result.HasValue && result.Value is { } value)
            await SetDmxStartAddressAsync((ushort)value);
    }

    public Task<bool> SetDeviceLabelAsync(string label) =>
        WriteAsync(() => ArtNetService.Instance.SetDeviceLabelAsync(Uid, label));

    public Task<bool> SetDmxStartAddressAsync(ushort startAddress) =>
        WriteAsync(() => ArtNetService.Instance.SetDmxStartAddressAsync(Uid, startAddress));

    public Task<bool> SetPersonalityAsync(byte personality) =>
        WriteAsync(() => ArtNetService.Instance.SetPersonalityAsync(Uid, personality));

    /// <summary>
    /// Once the reset is acknowledged, the DMX fields show placeholders. WriteAsync then waits the
    /// settle delay before refreshing.
    /// </summary>
    public Task<bool> ResetToFactoryDefaultsAsync() =>
        WriteAsync(
            () => ArtNetService.Instance.ResetToFactoryDefaultsAsync(Uid),
            onAcknowledged: InvalidateDmxValues,
            settleDelay: FactoryResetSettleDelay);

    /// <summary>
    /// Setting Personality to 0 and syncing clears the selection, unless some personality has Id 0.
    /// </summary>
    private void InvalidateDmxValues()
    {
        isDmxRefreshPending = true;
        DmxStartAddress = PendingValueText;
        DmxMode = PendingValueText;
        Personality = 0;
        SyncSelectedPersonality();
    }

    /// <summary>
    /// Returns false when the item is busy or the request reports failure, and true after a
    /// completed refresh. On success it runs the callback, waits any positive delay, invalidates
    /// the UID's cached details and then refreshes. IsBusy is reset in finally, even when an
    /// exception is thrown.
    /// </summary>
    private async Task<bool> WriteAsync(
        Func<Task<bool>> request,
        Action? onAcknowledged = null,
        TimeSpan settleDelay = default)
    {
        if (IsBusy)
            return false;

        IsBusy = true;

        try
        {
            if (!await request())
                return false;

            onAcknowledged?.Invoke();

            if (settleDelay > TimeSpan.Zero)
                await Task.Delay(settleDelay);

            ArtNetService.Instance.InvalidateDeviceDetails(Uid);
            // The flag is cleared before the refresh, so the next ApplyDetails writes the DMX
            // values again instead of keeping the placeholders.
            isDmxRefreshPending = false;

            await ArtNetService.Instance.RefreshDeviceDetailsAsync(Uid);

            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
