/*
 * Turns one device configuration into an editable view state and tracks how many changes a write
 * would send. The constructor fills the grid with every parameter except the DMX start address,
 * which is edited through StartAddress and its mode instead. It also subscribes to parameter
 * change events so ChangeCount and the write button text stay current. ApplyStartAddress copies
 * the chosen address into the real parameter before a write, and AdvanceStartAddress moves it on
 * afterwards. MaxStartAddress depends on the current personality's footprint, so a personality
 * change re-clamps StartAddress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using LanteTra.Dialogs;
using LanteTra.Models.DeviceConfiguration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>
/// Backs the device-configuration panel. Wraps a read device configuration and exposes its
/// parameters in an editable grid; edited values stay marked for sync and are
/// written back with the NFC write button.
/// </summary>
public sealed partial class DeviceConfigurationViewModel : ObservableObject
{
    private readonly Action? onWriteRequested;

    public DeviceConfigurationViewModel(DeviceConfiguration configuration, Action? onWriteRequested = null)
    {
        Configuration = configuration;
        this.onWriteRequested = onWriteRequested;
        // The lambda reads the field each time it runs, so with no callback the command runs but
        // does nothing.
        WriteCommand = new RelayCommand(() => this.onWriteRequested?.Invoke());

        var editable = new ObservableCollection<DeviceParameter>();
        // The start address is left out of the grid so it cannot be edited or marked twice, and
        // ChangeCount counts it only through StartAddressMode.
        foreach (DeviceParameter parameter in configuration.Parameters.Where(parameter => parameter.Definition.Name != "DMX_START_ADDRESS"))
            editable.Add(parameter);
        Parameters = editable;
        Grid = new ParameterGridViewModel(Parameters, editsInPlace: true);

        // Only the grid parameters are watched, so marking the start address in ApplyStartAddress
        // does not change ChangeCount.
        foreach (DeviceParameter parameter in Parameters)
            parameter.PropertyChanged += OnParameterChanged;

        DeviceParameter? startAddress = configuration.FindByName("DMX_START_ADDRESS");
        // Zero or negative stored addresses keep the default of 1. A stored value above
        // MaxStartAddress wraps to 1 in the StartAddress setter.
        if (startAddress is not null && startAddress.Value > 0)
        {
            StartAddress = startAddress.Value;
            // A scanned address is only shown when the configuration carries an RDM UID, meaning
            // it was read from a live device.
            if (configuration.RdmUid is not null)
                ScannedStartAddress = startAddress.Value;
        }

        DeviceParameter? personality = configuration.FindByName("DMX_PERSONALITY");
        if (personality is not null)
            personality.PropertyChanged += OnPersonalityChanged;
    }

    /// <summary>The wrapped device configuration.</summary>
    public DeviceConfiguration Configuration { get; }

    public string DisplayName => Configuration.Product.DisplayName;

    public Bitmap? Image => Configuration.Product.Image;

    public ObservableCollection<DeviceParameter> Parameters { get; }

    public ParameterGridViewModel Grid { get; }

    private void OnParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeviceParameter.IsMarkedForSync))
            NotifyChangeCount();
    }

    private void NotifyChangeCount()
    {
        OnPropertyChanged(nameof(ChangeCount));
        OnPropertyChanged(nameof(WriteButtonText));
    }

    private void OnPersonalityChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DeviceParameter.Value))
            return;

        // A new personality can change the footprint, so the upper limit is re-read. The address
        // is clamped down here rather than passed on out of range, because the setter would wrap
        // it to 1.
        OnPropertyChanged(nameof(MaxStartAddress));
        if (StartAddress > MaxStartAddress)
            StartAddress = MaxStartAddress;
    }

    /// <summary>
    /// Applies the chosen start address policy to the DMX start address parameter, so it is written
    /// together with the other changed parameters.
    /// </summary>
    public void ApplyStartAddress()
    {
        DeviceParameter? parameter = Configuration.FindByName("DMX_START_ADDRESS");
        if (parameter is null)
            return;

        // With NoChange the start address parameter is unmarked, so a mark left from an earlier
        // write is not sent again.
        if (StartAddressMode == DmxStartAddressMode.NoChange)
        {
            parameter.IsMarkedForSync = false;
            return;
        }

        parameter.Value = StartAddress;
        parameter.IsMarkedForSync = true;
    }

    /// <summary>
    /// Advances the start address for the next fixture by the current personality's footprint plus the
    /// additional offset, clamped to the highest usable address. Does nothing for fixed or unchanged
    /// addressing, or when the footprint is unknown.
    /// </summary>
    public void AdvanceStartAddress()
    {
        if (StartAddressMode != DmxStartAddressMode.AutoIncrement)
            return;

        int footprint = Configuration.GetCurrentFootprint();
        if (footprint <= 0)
            return;

        // Example: a footprint of 16 gives a limit of 497. With address 490 and offset 0 the next
        // value is 506, which is clamped to 497.
        int next = StartAddress + footprint + StartAddressOffset;
        StartAddress = next > MaxStartAddress ? MaxStartAddress : next;
    }

    private const int DmxUniverseSize = 512;

    private DmxStartAddressMode startAddressMode;

    public DmxStartAddressMode StartAddressMode
    {
        get => startAddressMode;
        set
        {
            if (SetProperty(ref startAddressMode, value))
            {
                OnPropertyChanged(nameof(IsStartAddressEditable));
                OnPropertyChanged(nameof(StartAddressModeIndex));
                // Switching to or from NoChange adds or removes the one start address change in
                // ChangeCount.
                NotifyChangeCount();
            }
        }
    }

    public IReadOnlyList<DmxStartAddressMode> StartAddressModes { get; } =
    [
        DmxStartAddressMode.AutoIncrement,
        DmxStartAddressMode.NoChange,
        DmxStartAddressMode.Fixed,
    ];

    /// <summary>
    /// Maps the mode to its position in StartAddressModes for a selection control. An unknown mode
    /// reads as 0, and an index out of range, such as -1, is ignored.
    /// </summary>
    public int StartAddressModeIndex
    {
        get
        {
            for (var index = 0; index < StartAddressModes.Count; index++)
            {
                if (StartAddressModes[index] == StartAddressMode)
                    return index;
            }

            return 0;
        }
        set
        {
            if (value >= 0 && value < StartAddressModes.Count)
                StartAddressMode = StartAddressModes[value];
        }
    }

    private int startAddress = 1;

    public int StartAddress
    {
        get => startAddress;
        set
        {
            int maxAddress = MaxStartAddress;
            // Out-of-range values wrap instead of clamping: below 1 becomes the maximum and above
            // the maximum becomes 1, so stepping past either end cycles around.
            int newValue = value < 1 ? maxAddress : value > maxAddress ? 1 : value;
            SetProperty(ref startAddress, newValue);
        }
    }

    public int MaxStartAddress
    {
        get
        {
            int footprint = Configuration.GetCurrentFootprint();
            // The last fixture channel must fit inside 512 channels. A footprint of 16 gives 497,
            // a footprint above 511 gives 1, and an unknown footprint (0 or less) allows all 512.
            return footprint > 0 ? Math.Max(1, DmxUniverseSize - footprint + 1) : DmxUniverseSize;
        }
    }

    public int? ScannedStartAddress { get; }

    public string ScannedStartAddressLabel =>
        ScannedStartAddress is int scanned ? $"Scanned Start Address: {scanned}" : string.Empty;

    private int startAddressOffset;

    public int StartAddressOffset
    {
        get => startAddressOffset;
        // Negative offsets are stored as 0, so AdvanceStartAddress never moves backwards.
        set => SetProperty(ref startAddressOffset, value < 0 ? 0 : value);
    }

    public bool IsStartAddressEditable => StartAddressMode != DmxStartAddressMode.NoChange;

    /// <summary>
    /// Marked grid parameters plus one for the start address whenever its mode writes it.
    /// </summary>
    public int ChangeCount =>
        Parameters.Count(parameter => parameter.IsMarkedForSync) +
        (StartAddressMode != DmxStartAddressMode.NoChange ? 1 : 0);

    public string WriteButtonText => ChangeCount switch
    {
        0 => "NFC Write (no changes)",
        1 => "NFC Write (1 change)",
        var count => $"NFC Write ({count} changes)",
    };

    public IRelayCommand WriteCommand { get; }

    [RelayCommand]
    private async Task ShowNextAddressInfoAsync()
    {
        await new InfoDialog(
            "The DMX start address that will be written to the next fixture. After each successful write it is increased automatically by the DMX footprint of the fixture plus the additional offset.",
            "Next Address", "OK").ShowAsync();
    }

    [RelayCommand]
    private async Task ShowAdditionalOffsetInfoAsync()
    {
        await new InfoDialog(
            "Additional DMX channels that are skipped between two fixtures. Use 0 to place fixtures directly one after another, or a higher value to leave a gap of unused channels.",
            "Additional Offset", "OK").ShowAsync();
    }
}
