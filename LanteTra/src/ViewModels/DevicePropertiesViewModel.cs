/*
 * Aggregates one or more selected RDM devices, or a single RDM node, into bindable properties for
 * a properties panel, and turns edits in that panel into RDM writes. Update and UpdateNode are the
 * entry points. Update merges per-device text through Combine, then refreshes the DMX editors,
 * template availability, the parameter grid and the serial number, in that order. Parameter and
 * serial-number reads run in the background through ArtNetService under tokens that are replaced
 * when the set of UIDs changes, so a superseded load stops. Numeric edits are debounced by
 * NumericWriteDelay before they are written, and after a write the panel is rebuilt from the
 * devices and affected parameters are reread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CalraNo.telrebex.RDM;
using LanteTra.Dialogs;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>
/// Backs the properties panel: the aggregated view of the selected devices.
/// </summary>
public sealed partial class DevicePropertiesViewModel : ViewModelBase
{
    /// <summary>
    /// Shown whenever the selected devices disagree on a combined value. When DmxStartAddress holds
    /// it, the start address editor parses it to null.
    /// </summary>
    public const string VariousText = "<VARIOUS>";

    private const string LogSource = "DeviceProperties";
    /// <summary>
    /// Debounce window shared by the start address editor and the numeric grid editors. Each new
    /// edit within it cancels and restarts the wait.
    /// </summary>
    private static readonly TimeSpan NumericWriteDelay = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Run by UpdateFirmwareCommand; this class does not choose firmware targets itself.
    /// </summary>
    private readonly Func<Task> startFirmwareUpdateAsync;
    /// <summary>
    /// When this returns true, Close does nothing further.
    /// </summary>
    private readonly Func<bool>? closeRequested;

    /// <summary>
    /// Replaced as a whole by Update and UpdateNode, never mutated in place. Async methods take
    /// ToList snapshots because the list can be swapped while they await.
    /// </summary>
    private List<RdmDeviceItemViewModel> devices = [];

    // Set while an RDM node is selected in place of a list of devices.
    private RdmNodeItemViewModel? node;

    // The RDM parameters shown for the selected devices.
    private ParameterGridViewModel? parameterGrid;
    /// <summary>
    /// The UIDs the current grid and its load were built for; empty when there is no grid. Writes
    /// and rereads send to these UIDs, not to devices.
    /// </summary>
    private List<RdmUid> parameterGridUids = [];
    /// <summary>
    /// Cancels the running LoadParameterValuesAsync when the grid is rebuilt or dropped.
    /// </summary>
    private CancellationTokenSource? parameterLoadCancellation;
    /// <summary>
    /// Holds one debounce token per parameter whose edit is still waiting to be sent. The
    /// background load skips parameters listed here so a late read does not overwrite the value the
    /// user just entered.
    /// </summary>
    private readonly Dictionary<DeviceParameter, CancellationTokenSource> pendingParameterWrites = [];

    [ObservableProperty]
    private bool isVisible;

    [ObservableProperty]
    private int deviceCount;

    [ObservableProperty]
    private Bitmap? productImage;

    [ObservableProperty]
    private bool hasMixedProducts;

    [ObservableProperty]
    private string productName = string.Empty;

    [ObservableProperty]
    private string nodeName = string.Empty;

    [ObservableProperty]
    private string uidText = string.Empty;

    [ObservableProperty]
    private string serialNumber = string.Empty;

    /// <summary>
    /// UIDs of the last serial-number request, compared so that an unchanged selection is not
    /// reread on every Update.
    /// </summary>
    private List<RdmUid> serialNumberUids = [];
    /// <summary>
    /// Cancels the running serial-number read when the UIDs change.
    /// </summary>
    private CancellationTokenSource? serialNumberCancellation;

    [ObservableProperty]
    private string deviceLabel = string.Empty;

    [ObservableProperty]
    private string dmxStartAddress = string.Empty;

    [ObservableProperty]
    private string dmxMode = string.Empty;

    [ObservableProperty]
    private string softwareVersion = string.Empty;

    [ObservableProperty]
    private string updateStatus = string.Empty;

    [ObservableProperty]
    private bool isIdentifying;

    [ObservableProperty]
    private bool canUpdateFirmware;

    [ObservableProperty]
    private bool isUpdating;

    [ObservableProperty]
    private FirmwareUpdateState firmwareState;

    private IReadOnlyList<DmxPersonality> personalities = [];
    private decimal? startAddressValue;
    /// <summary>
    /// Token of the newest scheduled start address write; reset to null once that write finishes.
    /// </summary>
    private CancellationTokenSource? startAddressWrite;
    /// <summary>
    /// Devices the pending start address write goes to. IsStartAddressWritePending compares this
    /// list with devices.
    /// </summary>
    private List<RdmDeviceItemViewModel> startAddressWriteTargets = [];
    /// <summary>
    /// Tail of a chain of start address writes. Each new write awaits the previous one, so writes
    /// to the bus never overlap.
    /// </summary>
    private Task startAddressWriteTask = Task.CompletedTask;
    private DmxPersonality? selectedPersonality;
    /// <summary>
    /// True while UpdateDmxEditors pushes device values into the editor setters, so those setters
    /// do not write the values straight back to the devices.
    /// </summary>
    private bool isSynchronizing;
    private bool canEditStartAddress;
    private bool canOpenServicePage;
    private bool isNodeMode;
    /// <summary>
    /// The single selected product, kept only when it has editable template definitions; null
    /// disables both template commands.
    /// </summary>
    private ProductInfo? templateProduct;
    private bool canApplyTemplate;
    private bool canExtractTemplate;
    private string articleNumber = string.Empty;
    private IReadOnlyList<KeyValuePair<string, string>> nodeProperties = [];

    public DevicePropertiesViewModel(Func<Task> startFirmwareUpdateAsync, Func<bool>? closeRequested = null)
    {
        this.startFirmwareUpdateAsync = startFirmwareUpdateAsync;
        this.closeRequested            = closeRequested;
        // Raises ShowTemplateActions whenever the static form-factor flag changes, because that
        // property is computed from it.
        FormFactorService.IsMobileChanged += (_, _) => OnPropertyChanged(nameof(ShowTemplateActions));
    }

    /// <summary>
    /// Apply/extract templates aren't shown on mobile.
    /// </summary>
    public bool ShowTemplateActions => !FormFactorService.IsMobile;

    /// <summary>
    /// Carries a user-facing message when a grid write is rejected or cannot be verified. It is
    /// raised only if the grid is still the one that was written to.
    /// </summary>
    public event Action<string>? ParameterWriteFailed;

    /// <summary>
    /// The RDM parameters of the selected devices, or null when there are none.
    /// </summary>
    public ParameterGridViewModel? ParameterGrid
    {
        get => parameterGrid;
        private set
        {
            if (SetProperty(ref parameterGrid, value))
            {
                // HasParameterGrid and ShowPatchingSection are both computed from the grid, so
                // bindings are told to reread them.
                OnPropertyChanged(nameof(HasParameterGrid));
                OnPropertyChanged(nameof(ShowPatchingSection));
            }
        }
    }

    public bool HasParameterGrid => ParameterGrid is not null;

    /// <summary>
    /// Hidden when the parameter grid already offers the DMX start address or personality.
    /// </summary>
    public bool ShowPatchingSection => ParameterGrid?.Parameters.Any(parameter => parameter.Definition.Name is "DMX_START_ADDRESS" or "DMX_PERSONALITY") != true;

    /// <summary>
    /// DMX personalities shared by every selected device.
    /// </summary>
    public IReadOnlyList<DmxPersonality> Personalities
    {
        get => personalities;
        private set
        {
            if (SetProperty(ref personalities, value))
            {
                OnPropertyChanged(nameof(CanEditPersonality));
            }
        }
    }

    /// <summary>
    /// False when the devices offer different personality lists, because UpdateDmxEditors then sets
    /// Personalities to empty.
    /// </summary>
    public bool CanEditPersonality => Personalities.Count > 0;

    /// <summary>
    /// Numeric editor value. Typing is debounced so the RDM bus is not flooded per keystroke.
    /// </summary>
    public decimal? StartAddressValue
    {
        get => startAddressValue;
        set
        {
            // Writes only on a real change made outside synchronization, and only for a non-null
            // value.
            if (!SetProperty(ref startAddressValue, value) || isSynchronizing || value is not { } address)
            {
                return;
            }

            // The cast truncates any fraction; for example, 12.7 is written as 12.
            ScheduleStartAddressWrite((ushort)address);
        }
    }

    /// <summary>
    /// Pending only while a write is scheduled for exactly the current selection, meaning the same
    /// instances in the same order.
    /// </summary>
    private bool IsStartAddressWritePending => startAddressWrite is not null && startAddressWriteTargets.SequenceEqual(devices);

    public DmxPersonality? SelectedPersonality
    {
        get => selectedPersonality;
        set
        {
            // Same guard as the start address setter, but a personality write goes out at once,
            // without debouncing.
            if (!SetProperty(ref selectedPersonality, value) || isSynchronizing || value == null)
            {
                return;
            }

            // Not awaited, so the setter returns before the devices answer.
            WritePersonalityAsync((byte)value.Id);
        }
    }

    public bool CanEditStartAddress
    {
        get => canEditStartAddress;
        private set => SetProperty(ref canEditStartAddress, value);
    }

    public bool CanOpenServicePage
    {
        get => canOpenServicePage;
        private set => SetProperty(ref canOpenServicePage, value);
    }

    public bool IsNodeMode
    {
        get => isNodeMode;
        private set
        {
            if (SetProperty(ref isNodeMode, value))
            {
                // Header's text depends on this flag.
                OnPropertyChanged(nameof(Header));
            }
        }
    }

    /// <summary>
    /// Device information for the selected RDM node.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> NodeProperties
    {
        get => nodeProperties;
        private set => SetProperty(ref nodeProperties, value);
    }

    public bool CanApplyTemplate
    {
        get => canApplyTemplate;
        private set
        {
            if (SetProperty(ref canApplyTemplate, value))
            {
                // Keeps the bound button's enabled state in step with the flag.
                ApplyTemplateCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool CanExtractTemplate
    {
        get => canExtractTemplate;
        private set
        {
            if (SetProperty(ref canExtractTemplate, value))
            {
                ExtractTemplateCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Applies a saved template to the selected device's RDM parameters.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyTemplate))]
    private async Task ApplyTemplateAsync()
    {
        // Null when the selection is not a single product with editable definitions.
        if (templateProduct is not { } product)
        {
            return;
        }

        var dialog = new TemplateManagerDialog(TemplateManagerMode.Apply, product);
        var result = await dialog.ShowAsync(null);
        // A cancelled dialog yields no value, and nothing is written.
        if (result is { HasValue: true, Value: { } template })
        {
            await WriteTemplateAsync(template, product);
        }
    }

    /// <summary>
    /// Saves the selected device's known parameter values as a new template.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExtractTemplate))]
    private async Task ExtractTemplateAsync()
    {
        if (templateProduct is not { } product)
        {
            return;
        }

        var name = await TemplateListViewModel.RequestNameAsync(string.Empty);
        // Null means the user cancelled naming.
        if (name is null)
        {
            return;
        }

        // Starts from the defaults for the product. Only entries the default already contains are
        // overwritten, and only with values that are known and identical on every device; these
        // are also marked for sync.
        var template = TemplateService.CreateDefault(name, product);
        foreach (var parameter in ParameterGrid?.Parameters ?? [])
        {
            if (template.ParameterValues.ContainsKey(parameter.Definition.Name) && parameter.IsValueKnown && !parameter.IsMixed)
            {
                template.ParameterValues[parameter.Definition.Name] = parameter.Value;
                template.MarkedForSyncStates[parameter.Definition.Name] = true;
            }
        }

        var dialog = new TemplateManagerDialog(TemplateManagerMode.Extract, product, template);
        await dialog.ShowAsync(null);
    }

    /// <summary>
    /// Writes each parameter of a template to the selected device(s).
    /// </summary>
    private async Task WriteTemplateAsync(DeviceTemplateEntry template, ProductInfo product)
    {
        var grid = ParameterGrid;
        if (grid is null)
        {
            return;
        }

        // Debounced edits are cancelled first so they cannot land afterwards and overwrite the
        // template's values.
        CancelPendingParameterWrites();
        var definitions = TemplateService.GetDefinitionsToWrite(template, product);
        // A definition with no matching grid parameter gives null from FirstOrDefault, and OfType
        // drops it.
        var parameters = definitions
            .Select(d => grid.Parameters.FirstOrDefault(p => p.Definition.Name == d.Name))
            .OfType<DeviceParameter>()
            .ToList();
        LogService.Instance.Info(LogSource, $"Applying template '{template.Name}' ({parameters.Count} parameter(s)) to {parameterGridUids.Count} device(s).");
        foreach (var parameter in parameters)
        {
            // Stops if the grid was rebuilt mid-apply. WriteParameterAsync sends to the current
            // parameterGridUids, so carrying on would write to the new selection.
            if (grid != ParameterGrid)
            {
                return;
            }

            // Awaited one at a time, and each write includes its read-back.
            await WriteParameterAsync(parameter, template.ParameterValues[parameter.Definition.Name]);
        }

        // Refresh the header and editors from the device(s), which now reflect the template.
        Update(devices);
    }

    private void UpdateSerialNumber(ProductInfo? singleProduct)
    {
        // A serial number is requested for every selected device only when the single product
        // lists this PID, compared trimmed and case-insensitively; otherwise the list is empty.
        var uids = singleProduct?.SupportedPids.Any(p => string.Equals(p.PID?.Trim(), "0x8451", StringComparison.OrdinalIgnoreCase)) == true
            ? devices.Select(d => d.Uid).ToList()
            : new List<RdmUid>();
        // Same UIDs as the last request, so the shown value is kept.
        if (uids.SequenceEqual(serialNumberUids))
        {
            return;
        }

        // Cancels the old read and clears the text, so the previous selection's number is never
        // shown for a new one.
        serialNumberCancellation?.Cancel();
        serialNumberCancellation?.Dispose();
        serialNumberCancellation = null;
        serialNumberUids = uids;
        SerialNumber = string.Empty;

        if (uids.Count == 0)
        {
            return;
        }

        serialNumberCancellation = new CancellationTokenSource();
        // Fire-and-forget. ToArray gives the load its own copy of the UIDs.
        _ = LoadSerialNumberAsync(uids.ToArray(), serialNumberCancellation.Token);
    }

    private async Task LoadSerialNumberAsync(IReadOnlyList<RdmUid> uids, CancellationToken cancellationToken)
    {
        try
        {
            var values = new List<string>();
            foreach (var uid in uids)
            {
                // One device at a time; a null result becomes an empty string.
                var serialNumber = await ArtNetService.Instance.GetSerialNumberAsync(uid, cancellationToken);
                values.Add(serialNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // For example, reads of "123" and "123" show "123", and "123" and "456" show
            // VariousText. One failed read (empty) among good ones also gives VariousText.
            var text = values.Distinct().Count() == 1 ? values[0] : VariousText;
            // Posted to the UI thread. The token is checked again there because the selection can
            // change between the post and its execution.
            Dispatcher.UIThread.Post(() =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    SerialNumber = text;
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            LogService.Instance.Error(LogSource, "Reading the serial number failed.", exception);
        }
    }

    private void UpdateDmxEditors(ProductInfo? singleProduct)
    {
        // Set so the setters below do not schedule writes. The finally block clears the flag even
        // if a step throws.
        isSynchronizing = true;
        try
        {
            // The list is shared only when every device holds the same list instance; reference
            // equality is used, not contents.
            Personalities = devices.All(d => ReferenceEquals(d.AvailablePersonalities, devices[0].AvailablePersonalities))
                ? devices[0].AvailablePersonalities
                : [];
            CanEditStartAddress = devices.All(d => d.HasDmxStartAddress);
            // Leaves the editor alone while the user's debounced value for this selection is still
            // pending.
            if (!IsStartAddressWritePending)
            {
                // DmxStartAddress is combined text. "1" parses to 1, while VariousText or an empty
                // string fails to parse and clears the editor.
                StartAddressValue = ushort.TryParse(DmxStartAddress, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var startAddress)
                    ? startAddress
                    : null;
            }

            // Mixed personalities map to 0, and the selection then becomes the entry with Id 0 if
            // one exists, otherwise null.
            var personality = devices.Select(d => d.Personality).Distinct().Count() == 1 ? devices[0].Personality : (byte)0;
            SelectedPersonality = Personalities.FirstOrDefault(entry => entry.Id == personality);
        }
        finally
        {
            isSynchronizing = false;
        }
    }

    /// <summary>
    /// Shows device information for a selected RDM node.
    /// </summary>
    public void UpdateNode(RdmNodeItemViewModel selectedNode)
    {
        // Clearing devices makes the device-based commands act on nothing, and Close takes its
        // node branch.
        devices = [];
        node = selectedNode;
        DeviceCount = 0;
        IsNodeMode = true;
        IsVisible = true;
        ProductImage = null;
        HasMixedProducts = false;
        ProductName = selectedNode.NodeName;
        CanUpdateFirmware = false;
        IsIdentifying = false;
        CanEditStartAddress = false;
        CanOpenServicePage = false;
        Personalities = [];
        articleNumber = string.Empty;
        NodeProperties = selectedNode.Properties;
        // Null leaves no UIDs, which drops the grid and cancels its load and pending writes.
        UpdateParameterGrid(null);
    }

    /// <summary>
    /// Reloads a selected node after incremental RDM discovery.
    /// </summary>
    public void RefreshNode()
    {
        // Only acts while a node is shown; Update and Close clear node.
        if (node is not null)
        {
            NodeProperties = node.Properties;
            ProductName = node.NodeName;
        }
    }

    /// <summary>
    /// Shows the combined properties of the selected device instances.
    /// </summary>
    public void Update(IReadOnlyList<RdmDeviceItemViewModel> selection)
    {
        // A copy, so later changes to the caller's list do not reach this view.
        devices = selection.ToList();
        node = null;
        IsNodeMode = false;
        NodeProperties = [];
        DeviceCount = devices.Count;
        IsVisible = devices.Count > 0;

        // Empty selection: editors and dependent state are reset. The text properties keep their
        // last values, but the panel is hidden.
        if (devices.Count == 0)
        {
            Personalities = [];
            CanEditStartAddress = false;
            CanOpenServicePage = false;
            articleNumber = string.Empty;
            UpdateTemplateAvailability(null);
            UpdateParameterGrid(null);
            UpdateSerialNumber(null);
            return;
        }

        var distinctProducts = devices.Select(d => d.Product).Distinct().ToList();
        // Null unless every device shares one product. Null disables the service page, templates,
        // the grid and the serial number.
        var singleProduct = distinctProducts.Count == 1 ? devices[0].Product : null;

        var distinctImages = devices.Select(d => d.ProductImage).Distinct().ToList();
        var singleImage = distinctImages.Count == 1 ? devices[0].ProductImage : null;
        ProductImage = singleImage;
        // Also true when every device's image is null, since the single distinct value is then
        // null.
        HasMixedProducts = singleImage is null && devices.Count > 1;

        ProductName   = singleProduct?.DisplayName ?? string.Empty;
        NodeName      = Combine(d => d.NodeName);
        UidText       = Combine(d => d.UidText);
        DeviceLabel   = Combine(d => d.DeviceLabel);
        DmxStartAddress = Combine(d => d.DmxStartAddress);
        DmxMode       = Combine(d => d.DmxMode);
        SoftwareVersion = Combine(d => d.SoftwareVersion);
        UpdateStatus = Combine(d => d.UpdateStatus);

        // True only if every device identifies, so one device that is not identifying makes
        // Identify act on all of them.
        IsIdentifying = devices.All(d => d.IsIdentifying);

        var firmwareStates = devices.Select(d => d.FirmwareState).Distinct().ToList();
        // Mixed states fall back to NotAvailable.
        FirmwareState = firmwareStates.Count == 1 ? firmwareStates[0] : FirmwareUpdateState.NotAvailable;

        CanUpdateFirmware = RdmDeviceItemViewModel.CanUpdateTogether(devices);

        articleNumber = singleProduct?.ArticleNumber?.Trim() ?? string.Empty;
        CanOpenServicePage = !string.IsNullOrWhiteSpace(articleNumber);

        // Must come after Combine, because UpdateDmxEditors parses the combined DmxStartAddress.
        UpdateDmxEditors(singleProduct);
        UpdateTemplateAvailability(singleProduct);
        UpdateParameterGrid(singleProduct);
        UpdateSerialNumber(singleProduct);
    }

    private void UpdateTemplateAvailability(ProductInfo? singleProduct)
    {
        templateProduct = singleProduct != null && TemplateService.GetEditableDefinitions(singleProduct).Count > 0
            ? singleProduct
            : null;
        CanApplyTemplate = templateProduct != null;
        // Extracting reads one set of values, so it needs exactly one device.
        CanExtractTemplate = templateProduct != null && devices.Count == 1;
    }

    private string Combine(Func<RdmDeviceItemViewModel, string> selector)
    {
        // Needs at least one device; every caller returns earlier on an empty selection.
        var first = selector(devices[0]);
        // Ordinal comparison, so "Dimmer" and "dimmer" give VariousText.
        return devices.All(d => string.Equals(selector(d), first, StringComparison.Ordinal)) ? first : VariousText;
    }

    [RelayCommand]
    private async Task ToggleIdentifyAsync()
    {
        foreach (var target in devices)
        {
            // Each device gets the negation of the combined state, so a mixed selection switches
            // identify on for all.
            await target.SetIdentifyAsync(!IsIdentifying);
        }
    }

    /// <summary>
    /// Concurrent executions keep the command usable while an update is already running.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task UpdateFirmwareAsync()
    {
        return startFirmwareUpdateAsync();
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        // Snapshot, so the confirmation and the resets use the devices selected when the command
        // started.
        var targets = devices.ToList();
        if (targets.Count == 0)
        {
            return;
        }

        var confirmation = new ConfirmationDialog(
            targets.Count == 1 ? "Reset the selected device to factory defaults?" : $"Reset {targets.Count} devices to factory defaults?",
            "Reset",
            "Cancel");
        var result = await confirmation.ShowAsync(null);
        if (result.HasValue && result.Value)
        {
            foreach (var target in targets)
            {
                // Devices are reset one at a time. Afterwards the panel reloads from the current
                // selection, which may have changed since.
                await target.ResetToFactoryDefaultsAsync();
            }

            Update(devices);
        }
    }

    [RelayCommand]
    private async Task OpenServicePageAsync()
    {
        if (string.IsNullOrWhiteSpace(articleNumber))
        {
            return;
        }

        // The article number is escaped so that its characters cannot change the query string.
        var uri = "https://portal.vendor.example/de/downloadcenter/produkte?article=" + Uri.EscapeDataString(articleNumber);
        if (!await UriLauncherService.Shared.OpenAsync(uri))
        {
            // Failure is only logged; no message reaches the user.
            LogService.Instance.Error(LogSource, "Could not open the service page.");
        }
    }

    private void ScheduleStartAddressWrite(ushort startAddress)
    {
        // Cancels the previous wait, so only the last value within the window is written. Typing
        // 1, 11, 112 in quick succession writes only 112.
        startAddressWrite?.Cancel();
        var cancellation = startAddressWrite = new CancellationTokenSource();
        startAddressWriteTargets = devices.ToList();
        // Passes the previous task along so the new write waits for it.
        startAddressWriteTask = WriteStartAddressAsync(startAddress, startAddressWriteTargets, cancellation, startAddressWriteTask);
    }

    private async Task WriteStartAddressAsync(ushort startAddress, IReadOnlyList<RdmDeviceItemViewModel> targets, CancellationTokenSource cancellation, Task previousWrite)
    {
        try
        {
            await Task.Delay(NumericWriteDelay, cancellation.Token);
            // A cancelled or failed earlier write catches its own exception, so awaiting it here
            // does not throw for those cases.
            await previousWrite;
            // Checked again after waiting for the previous write, because a newer value may have
            // arrived in the meantime.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            foreach (var target in targets)
            {
                await target.SetDmxStartAddressAsync(startAddress);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            LogService.Instance.Error(LogSource, "Writing the DMX start address failed.", exception);
        }
        finally
        {
            // Clears the field only if no newer write has replaced it.
            if (ReferenceEquals(startAddressWrite, cancellation))
            {
                startAddressWrite = null;
            }

            // Each invocation disposes only its own token; ScheduleStartAddressWrite only cancels.
            cancellation.Dispose();
        }

        // Reached after a completed or failed write, but not after cancellation. It refreshes the
        // panel and the grid's copy of the start address.
        Update(devices);
        await ReloadParameterAsync("DMX_START_ADDRESS");
    }

    private async Task WritePersonalityAsync(byte personality)
    {
        var targets = devices.ToList();
        foreach (var target in targets)
        {
            await target.SetPersonalityAsync(personality);
        }

        // Reloads from the devices that were written, even if the selection changed while writing.
        Update(targets);
        await ReloadParameterAsync("DMX_PERSONALITY");
    }

    private void UpdateParameterGrid(ProductInfo? singleProduct)
    {
        // A grid exists only for a single product.
        var uids = singleProduct == null
            ? new List<RdmUid>()
            : devices.Select(d => d.Uid).ToList();
        // Skips the rebuild when the UIDs are unchanged. The exception is UIDs with no grid, such
        // as a product without RDM parameters, which retries on every Update and ends with no grid
        // again.
        if (uids.SequenceEqual(parameterGridUids) && !(ParameterGrid == null && uids.Count > 0))
        {
            return;
        }

        // The old load and debounced edits are cancelled before the grid they belong to is
        // discarded.
        parameterLoadCancellation?.Cancel();
        parameterLoadCancellation?.Dispose();
        parameterLoadCancellation = null;
        CancelPendingParameterWrites();

        if (ParameterGrid is not null)
        {
            foreach (var parameter in ParameterGrid.Parameters)
            {
                // Unhooks the old parameters so edits to them no longer trigger writes.
                parameter.ValueEdited -= OnParameterValueEdited;
            }
        }

        parameterGridUids = uids;
        var definitions = singleProduct?.RdmParameters ?? [];
        if (uids.Count == 0 || definitions.Count == 0)
        {
            ParameterGrid = null;
            return;
        }

        var parameters = definitions.Select(definition => new DeviceParameter { Definition = definition }).ToList();
        foreach (var parameter in parameters)
        {
            // Every parameter starts as unknown until its read completes.
            parameter.ApplyReadValue(null, false);
            parameter.ValueEdited += OnParameterValueEdited;
        }

        ParameterGrid = new ParameterGridViewModel(parameters);
        parameterLoadCancellation = new CancellationTokenSource();
        // Fire-and-forget; ToArray gives the load its own copy of the UIDs.
        _ = LoadParameterValuesAsync(ParameterGrid, uids.ToArray(), parameterLoadCancellation.Token);
    }

    private async Task LoadParameterValuesAsync(ParameterGridViewModel grid, IReadOnlyList<RdmUid> uids, CancellationToken cancellationToken)
    {
        try
        {
            // Sequential per parameter.
            foreach (var parameter in grid.ParameterGroups.SelectMany(group => group.Parameters))
            {
                var values = await ReadParameterAsync(parameter, uids, cancellationToken);
                // Skips applying while a write is running or pending for this parameter, so a read
                // cannot overwrite the user's value.
                if (!parameter.IsBusy && !pendingParameterWrites.ContainsKey(parameter))
                {
                    ApplyReadValues(parameter, values);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            LogService.Instance.Error(LogSource, "Reading the RDM parameters failed.", exception);
        }
    }

    /// <summary>
    /// Rereads one parameter after writes that move other parameters as a side effect.
    /// </summary>
    private async Task ReloadParameterAsync(string name)
    {
        var grid = ParameterGrid;
        var parameter = grid?.Parameters.FirstOrDefault(p => p.Definition.Name == name);
        // A busy parameter is skipped because its write already reads the value back.
        if (parameter is null || parameter.IsBusy)
        {
            return;
        }

        var uids = parameterGridUids.ToArray();
        try
        {
            // Not cancellable. The value is applied only if the grid has not been replaced
            // meanwhile.
            var values = await ReadParameterAsync(parameter, uids, CancellationToken.None);
            if (ReferenceEquals(grid, ParameterGrid))
            {
                ApplyReadValues(parameter, values);
            }
        }
        catch (Exception exception)
        {
            LogService.Instance.Error(LogSource, $"Reading {name} failed.", exception);
        }
    }

    private static async Task<List<int?>> ReadParameterAsync(DeviceParameter parameter, IReadOnlyList<RdmUid> uids, CancellationToken cancellationToken)
    {
        // Values are in UID order, with null where a device gave none. Cancellation is checked
        // between devices.
        var values = new List<int?>(uids.Count);
        foreach (var uid in uids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            values.Add(await ArtNetService.Instance.GetParameterValueAsync(uid, parameter.Definition.Pid, GetValueSize(parameter.Definition), cancellationToken));
        }

        return values;
    }

    private static void ApplyReadValues(DeviceParameter parameter, IReadOnlyList<int?> values)
    {
        // For example, [5, null, 5] gives 5, not mixed; [5, 7] gives 5, mixed; [null] gives
        // unknown.
        var known = values.Where(value => value != null).Select(value => value!.Value).Distinct().ToList();
        if (known.Count == 0)
        {
            parameter.ApplyReadValue(null, false);
        }
        else
        {
            parameter.ApplyReadValue(known[0], known.Count > 1);
        }
    }

    private static int GetValueSize(DeviceParameterDefinition definition)
    {
        // UInt16 uses 2 bytes, and every other data type uses 1.
        return definition.DataType == DeviceParameterDataType.UInt16 ? 2 : 1;
    }

    private void OnParameterValueEdited(DeviceParameter parameter)
    {
        // Edits arriving while a write is busy are dropped, not queued.
        if (!parameter.IsEditable || parameter.IsBusy)
        {
            return;
        }

        // A newer edit replaces the waiting one, so its token is cancelled and disposed.
        if (pendingParameterWrites.Remove(parameter, out var previousCancellation))
        {
            previousCancellation.Cancel();
            previousCancellation.Dispose();
        }

        // Numeric editors are debounced. Other editors get a zero delay, which skips Task.Delay
        // and writes at once.
        var delay = parameter.UsesNumericEditor ? NumericWriteDelay : TimeSpan.Zero;
        var cancellation = new CancellationTokenSource();
        pendingParameterWrites[parameter] = cancellation;
        // The value is captured now, not when the delay ends.
        _ = WriteParameterAfterDelayAsync(parameter, parameter.Value, delay, cancellation);
    }

    private async Task WriteParameterAfterDelayAsync(DeviceParameter parameter, int value, TimeSpan delay, CancellationTokenSource cancellation)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellation.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Only the newest token for this parameter proceeds. A token that was replaced, or cleared
        // by CancelPendingParameterWrites, stops here.
        if (!pendingParameterWrites.TryGetValue(parameter, out var current) || !ReferenceEquals(current, cancellation))
        {
            return;
        }

        // Removed before writing; from here on IsBusy keeps the background load off this
        // parameter.
        pendingParameterWrites.Remove(parameter);
        cancellation.Dispose();
        await WriteParameterAsync(parameter, value);
    }

    private async Task WriteParameterAsync(DeviceParameter parameter, int value)
    {
        // Snapshots of the grid and UIDs; comparing against the grid later reveals a selection
        // change.
        var grid = ParameterGrid;
        var gridUids = parameterGridUids.ToList();
        var definition = parameter.Definition;
        var valueSize = GetValueSize(definition);
        parameter.IsBusy = true;

        var rejected = 0;
        List<int?> reads = [];
        try
        {
            // One device at a time.
            foreach (var uid in gridUids)
            {
                // A false answer counts as a rejection, and the remaining devices are still
                // written.
                if (!await ArtNetService.Instance.SetParameterValueAsync(uid, definition.Pid, valueSize, value))
                {
                    rejected++;
                }
            }

            reads = await ReadParameterAsync(parameter, gridUids, CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogService.Instance.Error(LogSource, $"Writing {definition.Name} failed.", exception);
        }
        finally
        {
            parameter.IsBusy = false;
        }

        // If an exception left no reads, the parameter is shown as unknown.
        ApplyReadValues(parameter, reads);

        // A device can reject a value or answer without applying it. The shown value is the
        // verified read-back, so take it as the error indicator.
        var notVerified = reads.Count(read => read != value) + (gridUids.Count - reads.Count);
        var label = definition.GetLabel(value);
        if (rejected > 0 || notVerified > 0)
        {
            LogService.Instance.Warning(LogSource, $"Writing {definition.Name}={value} to {gridUids.Count} device(s): {rejected} rejected, {notVerified} not verified.");
            if (ReferenceEquals(grid, ParameterGrid))
            {
                ParameterWriteFailed?.Invoke(gridUids.Count == 1
                    ? $"{definition.DisplayName} could not be set to {label}."
                    : $"{definition.DisplayName} could not be set to {label} on {Math.Max(rejected, notVerified)} of {gridUids.Count} devices.");
            }
        }

        // Patch changes alter the cached device details, so refresh them.
        if (definition.Name is "DMX_START_ADDRESS" or "DMX_PERSONALITY")
        {
            foreach (var uid in gridUids)
            {
                // Invalidated before refreshing so the details are fetched again, one device at a
                // time.
                ArtNetService.Instance.InvalidateDeviceDetails(uid);
                await ArtNetService.Instance.RefreshDeviceDetailsAsync(uid);
            }
        }
    }

    private void CancelPendingParameterWrites()
    {
        foreach (var cancellation in pendingParameterWrites.Values)
        {
            // A cancelled token makes WriteParameterAfterDelayAsync return from its delay without
            // writing.
            cancellation.Cancel();
            cancellation.Dispose();
        }

        pendingParameterWrites.Clear();
    }

    [RelayCommand]
    private void Close()
    {
        // The external handler gets the first say; true means it handled the close.
        if (closeRequested?.Invoke() == true)
        {
            return;
        }

        if (node != null)
        {
            // Deselects the node's row and hides the panel directly.
            node.IsRowSelected = false;
            node       = null;
            IsNodeMode = false;
            NodeProperties = [];
            IsVisible  = false;
            return;
        }

        // Iterates a copy, so the loop is not affected if deselecting changes the selection.
        foreach (var device in devices.ToList())
        {
            device.IsSelected = false;
        }
    }

    partial void OnDeviceCountChanged(int value) => OnPropertyChanged(nameof(Header));

    /// <summary>
    /// For example, 1 gives "PROPERTIES", 3 gives "PROPERTIES (3)", and 0 outside node mode gives
    /// "PROPERTIES (0)".
    /// </summary>
    public string Header => IsNodeMode ? "Node Properties" : DeviceCount == 1 ? "PROPERTIES" : $"PROPERTIES ({DeviceCount})";

    /// <summary>
    /// The caption is computed from IsIdentifying, so bindings are told to reread it.
    /// </summary>
    partial void OnIsIdentifyingChanged(bool value) => OnPropertyChanged(nameof(IdentifyCaption));

    public string IdentifyCaption => IsIdentifying ? "Identify Off" : "Identify";
}
