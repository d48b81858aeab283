/*
 * Backs the devices grid with data from Art-Net discovery and the shared AppState. The discovery
 * service starts in the constructor and calls back on the UI thread after each cycle. Assigning
 * Ports rebuilds the flat grid rows and the empty-list flag. Row changes, select-all and the
 * device filter all edit SelectedDeviceNodes by GUID and then call ApplyFlatListFilter. The
 * restart and factory-reset commands first point both the app-level and root-level SelectedTag at
 * the target device, then hand a one-byte payload to Actions for confirmation and sending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteTra.Models;
using Arti_Cam_Webservice_CS;
using ah_iptester_net;

using AhRdm = ah_artnet_net;

namespace LanteTra.ViewModels
{
    public partial class DevicesViewModel : ObservableObject
    {
        public AppState State { get; }
        [ObservableProperty] private IDevicesActions _actions;
        partial void OnActionsChanged(IDevicesActions? oldValue, IDevicesActions newValue) => Actions_Changed();

        // The ports in the tree (from Art-Net discovery, refreshed on the last cycle). Null until first scan.
        private System.Collections.Generic.IList<ArtNetPort>? _ports;
        // Flat grid rows for stable row views and virtualization.
        [ObservableProperty] private ObservableCollection<DeviceGridRow> _gridRows = new();
        private bool _gridHasRealRows;
        [ObservableProperty] private DeviceGridRow? _selectedGridRow;
        // Selected devices for bulk operations (per GUID).
        [ObservableProperty] public ObservableCollection<DeviceNode> _selectedDeviceNodes = new();
        [ObservableProperty] private bool _isDataEmpty;
        [ObservableProperty] private bool _showFilterMessage;
        [ObservableProperty] private bool _showDownloadOverlay;
        [ObservableProperty] private string? _downloadHeaderTitle;
        [ObservableProperty] private string? _downloadStatus;
        [ObservableProperty] private double _downloadProgress;
        [ObservableProperty] private string? _errorMessage;
        [ObservableProperty] public string? _filterDevice;
        private string _lastFilterDevice = string.Empty;
        
        #region Binding Properties

        public System.Collections.Generic.IList<ArtNetPort>? Ports
        {
            get => _ports;
            set
            {
                // Only the first assignment after an empty state clears the flag and finalizes
                // loading, before the new list is stored.
                if (_ports == null && IsDataEmpty)
                {
                    IsDataEmpty = false;
                    FinalizeListLoad();
                }
                SetProperty(ref _ports, value);
                RebuildGridRows();
                // Show or hide the 'No devices' label
                IsDataEmpty = EmptyDeviceListMessage();
            }
        }
        #endregion
        
        public DevicesViewModel ()
        {
            State = AppState.Shared;
            _valueToSet = -1;
            _valueLabel = string.Empty;
            SelectedGridRow = null;

            // Runs on every discovery cycle, discarding the task. GetShowPortConflicts is
            // evaluated inside the posted lambda, so it reads state on the UI thread when the
            // callback runs.
            _ = ArtNetDiscoveryService.StartAsync(() => Dispatcher.UIThread.Post(() => OnArtNetCycleCompleted(GetShowPortConflicts())));
        }

        partial void OnSelectedGridRowChanged(DeviceGridRow? oldValue, DeviceGridRow? newValue)
        {
            // Moving between two device rows selects the span between them. Moving from a device
            // row to a non-device row deselects the old device's GUID. Without an old device row
            // the selection is left as it is.
            if (GridRowIsDevice(oldValue))
            {
                if (GridRowIsDevice(newValue))
                    SelectDeviceNodesUntil(oldValue!, newValue!);
                else
                    SetGuidSelection(oldValue!.Device!, false);
            }

            // Every row change resets the identify target: the new device's effective GUID, or
            // null for non-device rows.
            _identifyDeviceNode = GridRowIsDevice(newValue) ? GetEffectiveDeviceGuid(newValue!.Device) : null;
        }

        private void SelectAll_Click()
        {
            if (Ports is null) return;
            // Acts as a toggle: deselects everything when every GUID is already selected, and
            // otherwise selects all.
            bool shouldSelect = !AreAllGuidsSelected();
            foreach (var node in EnumerateDeviceNodes())
                SetGuidSelection(node, shouldSelect);
            ApplyFlatListFilter();
            _ = Actions?.UpdateDownloadButtonAsync();
        }

        partial void OnFilterDeviceChanged(string? value)
        {
            var trimmed = value?.Trim();
            // Pure hex input is upper-cased. The assignment re-enters this handler once, and that
            // nested call finds the text unchanged, so the recursion stops there.
            if (!string.IsNullOrEmpty(trimmed) && System.Text.RegularExpressions.Regex.IsMatch(trimmed, "^[0-9A-Fa-f]+$"))
                FilterDevice = trimmed.ToUpperInvariant();

            var normalizedFilter = string.IsNullOrWhiteSpace(FilterDevice) ? null : NormalizeGuidText(FilterDevice);
            // When the text no longer normalizes to a GUID and is exactly one character shorter
            // than before (a single deletion), one more character is removed at the first
            // differing position. For example, a previous length of 5 and a new length of 4 with
            // the difference at index 2 drops index 2 again.
            if (normalizedFilter is null && _lastFilterDevice.Length >= 2 && FilterDevice?.Length == _lastFilterDevice.Length - 1)
            {
                var diffIndex = FindStringDiffPosition(_lastFilterDevice, FilterDevice ?? string.Empty);
                if (diffIndex >= 0)
                {
                    FilterDevice = FilterDevice!.Remove(diffIndex,1);
                    normalizedFilter = NormalizeGuidText(FilterDevice);
                }
            }

            // Stored after any rewrites, so the next single-deletion check compares against the
            // text actually shown.
            _lastFilterDevice = FilterDevice ?? string.Empty;
            ApplyFlatListFilter();
        }

        [RelayCommand]
        private void ResetDeviceFilter()
        {
            // Setting null runs OnFilterDeviceChanged, which reapplies the filter, but only if the
            // value actually changes.
            FilterDevice = null;
        }

        [RelayCommand]
        private void SortByGuidAscending()
        {
            // With everything selected, clears the selection. The identify target stays set only
            // when the shared selection is an ArtiDevice under the selected root.
            if (AreAllGuidsSelected())
            {
                SelectedDeviceNodes.Clear();
                var rootLabel = State.RequireSelectedRoot();
                _identifyDeviceNode = rootLabel is not null && State.SelectedTag is ArtiDevice fd && fd.Root == rootLabel
                    ? GetEffectiveDeviceGuid(fd)
                    : null;
            }

            _lastFilterDevice = FilterDevice ?? string.Empty;
            ApplyFlatListFilter();
            // Metadata refresh is started without awaiting, so the filtered list appears first.
            _ = RefreshAllDeviceMetadata();

            
        }

        [RelayCommand]
		private async Task Refresh()
        {
            ShowDownloadOverlay = true;
            DownloadHeaderTitle = "Scanning Art-Net Network";
            DownloadProgress = 0;
            DownloadStatus = $"Scanning...";
            // Yields so the overlay bindings can update before the scan begins.
            await Task.Yield();
            await ArtNetDiscoveryService.RunScanNowAsync();
		}
    

        [RelayCommand]
        private async Task RefreshAndSynchronize()
        {
            ShowDownloadOverlay = true;
            DownloadHeaderTitle = "Scanning Art-Net Network";
            DownloadProgress = 0;
            DownloadStatus = $"Scanning and synchronizing...";
            await Task.Yield();
            await ArtNetDiscoveryService.RunScanNowAsync(synchronizeDevices: true);
        }

        [RelayCommand]
        private async Task RestartDevice(DeviceNode? device = null)
        {
            device ??= State.SelectedTag as DeviceNode;
            if (device == null) return;

            State.SelectedTag = device;
            // The null-forgiving operator assumes a root is selected. Otherwise this throws.
            State.RequireSelectedRoot()!.SelectedTag = device;
            // The single byte 1 is the command value passed with "Restart".
            await Actions?.ConfirmAndUpdate("Restart", device, new[] { (byte)1 }, "Restart command");
            RebuildGridRows();
        }

        private bool CanRestartDevice()
        {
            // True only when the shared selection is a DeviceNode.
            return (State.SelectedTag is DeviceNode device);
        }

        private async Task RestartBulkDevice(IReadOnlyList<DeviceNode> nodes, bool isSlaveCategory = false)
        {
            if (nodes.Count == 0)
                return;

            // The first node serves as the selection anchor for the bulk confirmation.
            var anchor = nodes[0];

            // Same pattern as RestartDevice.
            State.SelectedTag = anchor;
            State.RequireSelectedRoot()!.SelectedTag = anchor;

            // Same `UpdateDevice` pipeline (Command "Restart"), but `devices` = all selected GUIDs.
            await Actions?.ConfirmAndUpdateBulk("Restart", nodes, new[] { (byte)1 }, "Restart command");
        }

        [RelayCommand]
        private async Task FactoryReset(DeviceNode? device = null)
        {
            device ??= State.SelectedTag as DeviceNode;
            if (device == null) return;

            State.SelectedTag = device;
            State.RequireSelectedRoot()!.SelectedTag = device;
            await Actions?.ConfirmAndUpdate("FactoryReset", device, new[] { (byte)1 }, "Factory reset command");
            RebuildGridRows();
        }

        private bool CanFactoryResetDevice()
        {
            return (State.SelectedTag is DeviceNode device);
        }

        [RelayCommand]
        private async Task FactoryResetHardware(DeviceNode? device = null)
        {
            device ??= State.SelectedTag as DeviceNode;
            if (device == null) return;

            State.SelectedTag = device;
            State.RequireSelectedRoot()!.SelectedTag = device;
            await Actions?.ConfirmAndUpdate("FactoryResetHardware", device, new[] { (byte)1 }, "Factory reset hardware command");
            RebuildGridRows();
        }

        private bool CanFactoryResetHardwareDevice()
        {
            return (State.SelectedTag is DeviceNode device);
        }

    }
	}
