/*
 * Keeps two lists of preset items built from the workspace's records. The library list is filtered
 * by category and search, and the device list is filtered by search and ordered by device id. Both
 * lists are rebuilt from scratch whenever the filters, the searches or the workspace records
 * change, and checks are carried over by preset name. Checked items feed the transfer, copy,
 * delete and export commands on the workspace, and RefreshActionState re-raises every derived
 * count, label and enabled flag afterwards. Selecting an item opens the shared editor on its
 * record unless an edit is in progress. Workspace notifications are forwarded only while the
 * section is active.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>
/// Side-by-side preset manager: the managed library on the left, what is stored in the IP-Tester on
/// the right. Both sides share one search and one set of checkboxes, so a search selects the matches
/// and the transfer arrows move only what is checked.
/// </summary>
public sealed partial class IpTesterPresetsViewModel : IpTesterSectionViewModel
{
    /// <summary>
    /// Set by OnActivated and cleared by OnDeactivated; it decides whether workspace notifications
    /// are passed on.
    /// </summary>
    private bool isActive;
    /// <summary>
    /// Name of a preset waiting to be selected in the library list. It stays set until TryReveal
    /// finds the item, so the RebuildLibrary that first lists the preset completes the reveal.
    /// </summary>
    private string? pendingReveal;
    /// <summary>
    /// True only while TryReveal assigns SelectedLibraryItem, so OnSelectedLibraryItemChanged
    /// leaves the detail closed for that selection.
    /// </summary>
    private bool isRevealing;

    /// <summary>
    /// RebuildLibrary recomputes each option's Count over all library records, ignoring the search.
    /// The first entry is the default and the reset target of a reveal.
    /// </summary>
    public IReadOnlyList<IpTesterPresetFilterOption> LibraryFilters { get; } =
    [
        new(IpTesterPresetFilter.All, "All"),
        new(IpTesterPresetFilter.Official, "BELRITO"),
        new(IpTesterPresetFilter.Custom, "Custom")
    ];

    [ObservableProperty]
    private IpTesterPresetFilterOption selectedLibraryFilter;

    [ObservableProperty]
    private string librarySearch = string.Empty;

    public ObservableCollection<IpTesterPresetItem> LibraryItems { get; } = [];

    [ObservableProperty]
    private IpTesterPresetItem? selectedLibraryItem;

    [ObservableProperty]
    private string deviceSearch = string.Empty;

    public ObservableCollection<IpTesterPresetItem> DeviceItems { get; } = [];

    [ObservableProperty]
    private IpTesterPresetItem? selectedDeviceItem;

    [ObservableProperty]
    private bool isDetailOpen;

    public IpTesterPresetsViewModel(IpTesterPresetWorkspace workspace)
    {
        Workspace = workspace;
        Editor = new IpTesterPresetEditorViewModel(workspace);
        // Writing the backing field skips the generated change handler, so no rebuild runs during
        // construction.
        selectedLibraryFilter = LibraryFilters[0];

        Editor.PresetCreated += (_, name) =>
        {
            // A new library preset stays in the library; show it there for editing.
            IsDetailOpen = false;
            // The reveal selects the item while isRevealing is set, so the detail stays closed
            // until OpenLibraryItem is called for that selected item.
            SelectedDeviceItem = null;
            RevealInLibrary(name);
        };

        Editor.PresetDeleted += (_, _) => CloseDetail();

        Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IpTesterPresetEditorViewModel.IsEditing))
            {
                // IsListEnabled depends on Editor.IsEditing, so bindings must re-read it whenever
                // editing starts or ends.
                OnPropertyChanged(nameof(IsListEnabled));
            }
        };

        workspace.RecordsChanged += (_, _) =>
        {
            // Each rebuild also calls RefreshActionState, and the library rebuild calls TryReveal,
            // so a pending reveal completes as soon as the new record appears.
            RebuildLibrary();
            RebuildDevice();

            // Follow the record instance that now represents this preset (a device copy may have
            // added a second instance); close the detail once it is gone.
            Editor.Record = workspace.Find(Editor.Record?.Name);

            // An edit in progress keeps the detail open even without a record, as after NewPreset,
            // which sets Record to null.
            if (IsDetailOpen && Editor.Record == null && !Editor.IsEditing)
            {
                CloseDetail();
            }
        };

        workspace.NotificationRequested += (_, notification) =>
        {
            // Cloud prefetching and transfers can finish after the user left the page; only the view
            // on screen reports.
            if (isActive)
            {
                NotificationRequested?.Invoke(this, notification);
            }
        };

        workspace.PropertyChanged += (_, e) =>
        {
            // Of the workspace's properties, only these two are watched; IsBusy also feeds
            // IsListEnabled through RefreshActionState.
            if (e.PropertyName is nameof(IpTesterPresetWorkspace.IsBusy)
                or nameof(IpTesterPresetWorkspace.CanUseDevice))
            {
                RefreshActionState();
            }
        };
    }

    public override string Title => "Presets";

    public override string Description => "Library and IP-Tester side by side: transfer BELRITO and custom presets to the IP-Tester, copy them back, edit, import and export them.";

    public override string IconPath => "/Assets/Gfx/Icon_Library.svg";

    public override bool RequiresSession => false;

    public IpTesterPresetWorkspace Workspace { get; }

    public IpTesterPresetEditorViewModel Editor { get; }

    /// <summary>
    /// Both lists are locked while the editor is editing or the workspace is busy.
    /// </summary>
    public bool IsListEnabled => !Editor.IsEditing && !Workspace.IsBusy;

    public event EventHandler<IpTesterNotification>? NotificationRequested;

    public override void OnActivated()
    {
        base.OnActivated();
        isActive = true;

        RebuildLibrary();
        RebuildDevice();

        // The cloud refresh is not awaited, so the page shows at once; its results arrive through
        // the workspace events.
        _ = Workspace.EnsureCloudRefreshAsync();
    }

    public override void OnDeactivated()
    {
        base.OnDeactivated();
        isActive = false;
    }

    public int LibraryCheckedCount => LibraryItems.Count(item => item.IsChecked);

    /// <summary>
    /// Three-state header checkbox: false when nothing is checked, true when every item is checked,
    /// and null for a partial selection.
    /// </summary>
    public bool? LibraryAllChecked
    {
        get => GetAllChecked(LibraryItems);
        set => SetAllChecked(LibraryItems, value);
    }

    public bool HasNoLibraryItems => LibraryItems.Count == 0;

    public int DeviceCheckedCount => DeviceItems.Count(item => item.IsChecked);

    public bool? DeviceAllChecked
    {
        get => GetAllChecked(DeviceItems);
        set => SetAllChecked(DeviceItems, value);
    }

    public bool HasNoDeviceItems => DeviceItems.Count == 0;

    /// <summary>
    /// Three cases are told apart: no device available, an empty device, and a search that hides
    /// every device preset.
    /// </summary>
    public string DeviceEmptyText => Workspace.IsDeviceAvailable
        ? (Workspace.DeviceCount == 0
            ? "No presets on the IP-Tester yet.\nCheck presets in the library and move them here with the arrow."
            : "No preset matches the search.")
        : "The IP-Tester is not connected.";

    [RelayCommand]
    private void NewPreset()
    {
        Editor.StartNew();
        // Clearing both selections runs the change handlers, which return early on null, so no
        // detail is opened from them.
        SelectedLibraryItem = null;
        SelectedDeviceItem = null;
        Editor.Record = null;
        IsDetailOpen = true;
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        var names = await Workspace.ImportAsync();

        // When several presets are imported, only the first name is revealed.
        if (names.Count > 0)
        {
            RevealInLibrary(names[0]);
        }
    }

    [RelayCommand]
    private Task ReloadDeviceAsync() => Workspace.LoadFromDeviceAsync();

    [RelayCommand]
    private Task RefreshCloudAsync() => Workspace.RefreshCloudAsync();

    /// <summary>
    /// A transfer needs a usable device, while copying to the library only needs the workspace to
    /// be idle.
    /// </summary>
    public bool CanTransferChecked => LibraryCheckedCount > 0 && Workspace.CanUseDevice;

    public bool CanCopyChecked => DeviceCheckedCount > 0 && !Workspace.IsBusy;

    public bool CanDeleteDeviceChecked => DeviceCheckedCount > 0 && Workspace.CanUseDevice;

    /// <summary>
    /// Only checked custom records count toward the library delete label and its enabled flag;
    /// checked official presets are not counted.
    /// </summary>
    public int CheckedCustomCount => LibraryItems.Count(item => item.IsChecked && item.Record.IsCustom);

    public bool CanDeleteLibraryChecked => CheckedCustomCount > 0 && !Workspace.IsBusy;

    public string DeleteLibraryText => CheckedCustomCount > 0
        ? $"Delete {CheckedCustomCount} custom"
        : "Delete custom";

    public string DeleteDeviceText => DeviceCheckedCount > 0
        ? $"Delete {DeviceCheckedCount}"
        : "Delete";

    public string LibraryExportText => LibraryCheckedCount > 0
        ? $"Export {LibraryCheckedCount}"
        : "Export all custom";

    /// <summary>
    /// With nothing checked, ExportLibraryAsync falls back to every custom record. For example, 0
    /// checked and 3 custom gives "Export all custom" with the button enabled.
    /// </summary>
    public bool CanExportLibrary => !Workspace.IsBusy
        && (LibraryCheckedCount > 0 || Workspace.CustomCount > 0);

    [RelayCommand]
    private async Task TransferCheckedAsync()
    {
        await Workspace.TransferToDeviceAsync(Checked(LibraryItems));

        // Drop only the checks that actually landed; a skipped (custom) preset stays checked so it
        // can be fixed and transferred.
        Uncheck(LibraryItems.Where(item => item.Record.DeviceMatches));
    }

    [RelayCommand]
    private async Task CopyCheckedAsync()
    {
        var added = await Workspace.CopyToLibraryAsync(Checked(DeviceItems));

        // Device checks are cleared only if at least one preset was added; otherwise they stay for
        // a retry.
        if (added.Count > 0)
        {
            Uncheck(DeviceItems);
        }
    }

    [RelayCommand]
    private async Task DeleteDeviceCheckedAsync()
    {
        await Workspace.DeleteFromDeviceAsync(Checked(DeviceItems));
        // Device checks are cleared whatever the outcome of the delete.
        Uncheck(DeviceItems);
    }

    [RelayCommand]
    private Task DeleteLibraryCheckedAsync() => Workspace.DeleteFromLibraryAsync(Checked(LibraryItems));

    [RelayCommand]
    private Task ExportLibraryAsync() => Workspace.ExportAsync(
        LibraryCheckedCount > 0
            ? Checked(LibraryItems)
            : Workspace.Records.Where(record => record.IsCustom).ToList());

    partial void OnSelectedLibraryFilterChanged(IpTesterPresetFilterOption value) => RebuildLibrary();

    partial void OnLibrarySearchChanged(string value) => RebuildLibrary();

    partial void OnSelectedLibraryItemChanged(IpTesterPresetItem? value)
    {
        if (value == null || isRevealing)
        {
            return;
        }

        // Selecting in one list clears the other; the early return on null stops this from
        // bouncing back.
        SelectedDeviceItem = null;
        OpenDetail(value.Record);
    }

    partial void OnDeviceSearchChanged(string value) => RebuildDevice();

    partial void OnSelectedDeviceItemChanged(IpTesterPresetItem? value)
    {
        if (value == null)
        {
            return;
        }

        SelectedLibraryItem = null;
        OpenDetail(value.Record);
    }

    public void OpenLibraryItem(IpTesterPresetItem item)
    {
        // Clicking the already selected item changes no selection and fires no handler. This opens
        // the detail for it, such as for the item a reveal selected.
        if (!IsDetailOpen && ReferenceEquals(item, SelectedLibraryItem))
        {
            OpenDetail(item.Record);
        }
    }

    private void OpenDetail(IpTesterPresetRecord record)
    {
        // Never trade away an unsaved edit just because something else was clicked.
        if (Editor.IsEditing)
        {
            return;
        }

        Editor.Record = record;
        IsDetailOpen = true;
    }

    [RelayCommand]
    private void CloseDetail()
    {
        if (Editor.IsEditing)
        {
            // Cancelling first keeps the editor from staying in editing mode behind a closed
            // detail.
            Editor.CancelCommand.Execute(null);
        }

        IsDetailOpen = false;
        SelectedLibraryItem = null;
        SelectedDeviceItem = null;
    }

    /// <summary>Raised once a freshly created preset is selected and can be brought into view.</summary>
    public event EventHandler<IpTesterPresetItem>? ScrollIntoViewRequested;

    private void RevealInLibrary(string name)
    {
        pendingReveal = name;
        TryReveal();
    }

    private void TryReveal()
    {
        var name = pendingReveal;

        // A name that is not yet found, or not in the library, stays pending for the next
        // RebuildLibrary.
        if (name == null || Workspace.Find(name) is not { IsInLibrary: true } record)
        {
            return;
        }

        // The preset exists, but a new preset could still be outside the current filter.
        if (!SelectedLibraryFilter.Matches(record) || !record.Matches(LibrarySearch.Trim()))
        {
            // Clearing pendingReveal matters because each setter below triggers RebuildLibrary,
            // which calls TryReveal again. Restoring it afterwards lets this call go on to find
            // the item in the rebuilt list. For example, a search "abc" that hides a new preset
            // "Foo" is emptied, and "Foo" is then listed.
            pendingReveal = null;
            LibrarySearch = string.Empty;
            SelectedLibraryFilter = LibraryFilters[0];
            pendingReveal = name;
        }

        var item = LibraryItems.FirstOrDefault(entry =>
            string.Equals(entry.Record.Name, name, StringComparison.OrdinalIgnoreCase));

        if (item == null)
        {
            // The item is not in the list yet, so the reveal stays pending.
            return;
        }

        pendingReveal = null;

        isRevealing = true;
        try
        {
            SelectedLibraryItem = item;
        }
        finally
        {
            isRevealing = false;
        }

        // Raised after the selection is set, so the view scrolls to an item that is already
        // selected.
        ScrollIntoViewRequested?.Invoke(this, item);
    }

    private void RebuildLibrary()
    {
        var search = LibrarySearch.Trim();
        // The filter counts use these unsearched library records, so they show totals per category
        // rather than search hits.
        var base_ = Workspace.Records.Where(record => record.IsInLibrary).ToList();

        foreach (var filter in LibraryFilters)
        {
            filter.Count = base_.Count(filter.Matches);
        }

        Fill(LibraryItems, base_.Where(record => SelectedLibraryFilter.Matches(record) && record.Matches(search)));
        RefreshActionState();
        OnPropertyChanged(nameof(HasNoLibraryItems));

        TryReveal();
    }

    private void RebuildDevice()
    {
        var search = DeviceSearch.Trim();

        // The device list ignores the library filter and is ordered by DeviceId.
        Fill(DeviceItems, Workspace.Records
            .Where(record => record.IsOnDevice && record.Matches(search))
            .OrderBy(record => record.DeviceId));

        RefreshActionState();
        OnPropertyChanged(nameof(HasNoDeviceItems));
    }

    private void Fill(ObservableCollection<IpTesterPresetItem> target, IEnumerable<IpTesterPresetRecord> records)
    {
        // Checks are remembered by preset name, so they survive filtering and tab switches.
        var checkedNames = target.Where(item => item.IsChecked).Select(item => item.Record.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        target.Clear();

        foreach (var record in records)
        {
            // Every rebuild creates new item objects, and each one receives RefreshActionState as
            // its callback.
            var item = new IpTesterPresetItem(record, RefreshActionState);

            if (checkedNames.Contains(record.Name))
            {
                item.IsChecked = true;
            }

            target.Add(item);
        }
    }

    private void RefreshActionState()
    {
        // This list holds every derived property the view binds to. A property that depends on the
        // checks or on the workspace state must be added here, or its binding goes stale.
        foreach (var name in new[]
        {
            nameof(LibraryCheckedCount), nameof(LibraryAllChecked),
            nameof(DeviceCheckedCount), nameof(DeviceAllChecked),
            nameof(CanTransferChecked), nameof(CanCopyChecked), nameof(CanDeleteDeviceChecked),
            nameof(CheckedCustomCount), nameof(CanDeleteLibraryChecked), nameof(DeleteLibraryText),
            nameof(DeleteDeviceText), nameof(LibraryExportText), nameof(CanExportLibrary),
            nameof(DeviceEmptyText), nameof(IsListEnabled)
        })
        {
            OnPropertyChanged(name);
        }
    }

    private static bool? GetAllChecked(IReadOnlyCollection<IpTesterPresetItem> items)
    {
        var count = items.Count(item => item.IsChecked);

        if (count == 0)
        {
            return false;
        }

        // For example, 3 items with 1 checked gives null, 3 of 3 gives true, and an empty list
        // gives false.
        return count == items.Count ? true : null;
    }

    private static void SetAllChecked(IReadOnlyCollection<IpTesterPresetItem> items, bool? value)
    {
        foreach (var item in items)
        {
            // Both null and false uncheck every item, so clicking a partial header clears the
            // selection.
            item.IsChecked = value == true;
        }
    }

    private static List<IpTesterPresetRecord> Checked(IEnumerable<IpTesterPresetItem> items) =>
        items.Where(item => item.IsChecked).Select(item => item.Record).ToList();

    private static void Uncheck(IEnumerable<IpTesterPresetItem> items)
    {
        foreach (var item in items)
        {
            item.IsChecked = false;
        }
    }
}
