using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CalraNo.solmelor.Models;
using Avalonia.Data;
using Avalonia.Threading;
using LanteTra.Dialogs;
using LanteTra.Models.IpTester;
using LanteTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.ViewModels
{
    /// <summary>
    /// Owns the preset library of the IP Tester page and everything that moves presets between the library and the device.
    /// </summary>
    /// <remarks>
    /// Three sources are kept apart:
    /// <list type="bullet">
    /// <item>the <b>library</b> – BELRITO cloud plus the user's own presets;</item>
    /// <item>the <b>presets in use</b> – the app's copy of the presets on the device;</item>
    /// <item>the <b>device</b> – the truth, read on demand.</item>
    /// </list>
    /// The app's preset list is merged from those for display (<see cref="Records"/>).
    /// </remarks>
    public sealed partial class IpTesterPresetWorkspace : ObservableObject
    {
        /// <summary>The IP-Tester fits at most 255 presets.</summary>
        public const int DeviceCapacity = 255;

        /// <summary>The warning shown whenever custom presets are transferred to the device.</summary>
        public const string CustomPresetWarning = "Custom presets are not released by BELRITO. Wrong values can damage or destroy the fixture during the test. Check every value before you use them.";

        private const string LogSource = "IPTester";

        private List<IpTesterStoredPreset> devicePresets = [];
        private Dictionary<string, IpTesterPresetRecord> recordsByName = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The merged list the page shows.</summary>
        public IReadOnlyList<IpTesterPresetRecord> Records { get; private set; } = Array.Empty<IpTesterPresetRecord>();

        /// <summary>Raised whenever <see cref="Records"/> was rebuilt.</summary>
        public event EventHandler? RecordsChanged;

        /// <summary>Raised whenever <see cref="DevicePresets"/> changed, whoever changed them.</summary>
        public event EventHandler? DevicePresetsChanged;

        /// <summary>
        /// Raised for results the page acknowledges with an <see cref="IpTesterNotificationToast"/>.
        /// </summary>
        public event EventHandler<IpTesterNotification>? NotificationRequested;

        /// <summary>The presets the connected IP-Tester holds, in slot order.</summary>
        public IReadOnlyList<IpTesterStoredPreset> DevicePresets => devicePresets;

        /// <summary>True while an IP-Tester is connected.</summary>
        public bool IsDeviceAvailable => IpTesterService.Instance.IsSessionOpen;

        /// <summary>True while a device command is running, so the commands stay disabled.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanUseDevice))]
        private bool isBusy;

        /// <summary>True when a device command can run.</summary>
        public bool CanUseDevice => IsDeviceAvailable && !IsBusy;

        /// <summary>The preset count the icons are read from.</summary>
        public int DeviceCount => devicePresets.Count;

        /// <summary>The slots left on the device.</summary>
        public int DeviceFree => Math.Max(0, DeviceCapacity - devicePresets.Count);

        /// <summary>The capacity as it is written in the card header, e.g. <c>42 / 255</c>.</summary>
        public string CapacityText => $"{DeviceCount} / {DeviceCapacity}";

        /// <summary>How full the device is, read by the bar behind the slot count.</summary>
        public double CapacityFraction => DeviceCount / (double)DeviceCapacity;

        /// <summary>The BELRITO presets in the library, the cloud and the presets bundled with the app alike.</summary>
        public int OfficialCount => Records.Count(record => record.IsOfficial);

        /// <summary>The presets created in the app.</summary>
        public int CustomCount => Records.Count(record => record.IsCustom);

        /// <summary>The header line that names the source of the BELRITO presets.</summary>
        public string LibrarySourceText
        {
            get
            {
                var service = IpTesterPresetService.Instance;

                if (service.IsRefreshing)
                {
                    return "Checking the BELRITO cloud for new presets…";
                }

                var asOf = service.OfficialAsOf is { } date
                    ? " as of " + date.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
                    : string.Empty;

                var source = service.OfficialSource == IpTesterOfficialSource.Cloud
                    ? "BELRITO presets" + asOf
                    : "BELRITO presets shipped with the app" + asOf;

                return service.LastRefreshFailed
                    ? source + " · cloud not reachable"
                    : source;
            }
        }

        /// <summary>True while the official list is being fetched.</summary>
        public bool IsCloudRefreshing => IpTesterPresetService.Instance.IsRefreshing;

        /// <summary>True when the last fetch failed and the bundled list is in use.</summary>
        public bool IsCloudOffline => IpTesterPresetService.Instance.LastRefreshFailed;

        public IpTesterPresetWorkspace()
        {
            // Service and session events can arrive off the UI thread; posting keeps Records and
            // the bindings on the UI thread.
            IpTesterPresetService.Instance.Changed += (_, _) => Dispatcher.UIThread.Post(Rebuild);

            IpTesterService.Instance.SessionChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                // Nothing is copied off a device that is not connected any more.
                if (!IsDeviceAvailable && devicePresets.Count > 0)
                {
                    SetDevicePresets([]);
                }

                OnPropertyChanged(nameof(IsDeviceAvailable));
                OnPropertyChanged(nameof(CanUseDevice));
            });

            Rebuild();
        }

        /// <summary>The preset with the given name, or <c>null</c>.</summary>
        public IpTesterPresetRecord? Find(string? name) =>
            name is not null && recordsByName.TryGetValue(name.Trim(), out var record) ? record : null;

        /// <summary>Replaces the device list and refreshes everything that reads it.</summary>
        public void SetDevicePresets(IReadOnlyList<IpTesterStoredPreset> presets)
        {
            devicePresets = presets.ToList();
            Rebuild();
            DevicePresetsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the presets of the connected IP-Tester. A window shows the progress and can cancel.
        /// </summary>
        public async Task<bool> LoadFromDeviceAsync()
        {
            if (!IsDeviceAvailable)
            {
                return false;
            }

            IsBusy = true;
            var dialog = new ProgressDialog("Loading presets from the IP-Tester", "Cancel", false);
            var progress = new Progress<(int Current, int Total)>(value =>
                dialog.ReportProgress(value.Current, value.Total));
            // The dialog is shown before loading starts, without waiting, so that its token can
            // cancel the read.
            var dialogTask = dialog.ShowAsync();

            try
            {
                var presets = await IpTesterService.Instance
                    .LoadPresetsAsync(progress, dialog.CancellationToken)
                    .ConfigureAwait(true);

                SetDevicePresets(presets);
                return true;
            }
            catch (OperationCanceledException)
            {
                LogService.Instance.Info(LogSource, "Loading the presets was cancelled by the user.");
                // A cancelled read leaves the previous device list untouched.
                return false;
            }
            finally
            {
                dialog.CompleteDialog();
                await dialogTask.ConfigureAwait(true);
                IsBusy = false;
            }
        }

        /// <summary>Updates the official presets from the cloud, once per start of the app.</summary>
        public async Task EnsureCloudRefreshAsync()
        {
            // The flag is kept by the service, so later pages and calls do not fetch again in the
            // same run.
            if (!IpTesterPresetService.Instance.HasRefreshedThisRun)
            {
                await RefreshCloudAsync(quiet: true).ConfigureAwait(true);
            }
        }

        /// <summary>Updates the official presets from the cloud.</summary>
        public async Task RefreshCloudAsync(bool quiet = false)
        {
            var result = await IpTesterPresetService.Instance.RefreshOfficialAsync().ConfigureAwait(true);

            // Renames are reported even in quiet mode, because the user's custom preset changed
            // its name.
            foreach (var rename in result.Renamed)
            {
                Notify("Custom preset renamed",
                    $"BELRITO released a preset named '{rename.OldName}'. Your custom preset is now called '{rename.NewName}'.",
                    IpTesterNotificationKind.Warning);
            }

            if (quiet)
            {
                return;
            }

            if (result.Success)
            {
                Notify("BELRITO presets updated",
                    $"{result.Count} presets are available.",
                    IpTesterNotificationKind.Success);
            }
            else
            {
                Notify("Cloud not reachable",
                    "The BELRITO presets could not be updated, the presets in use are kept.", IpTesterNotificationKind.Warning);
            }
        }

        /// <summary>
        /// Writes the selected presets to the device. A preset that is already there is matched by name and overwritten
        /// in its slot, one that is new lands in the next free slot. Asks first when a preset is overwritten or a custom
        /// preset is involved.
        /// </summary>
        public async Task TransferToDeviceAsync(IReadOnlyList<IpTesterPresetRecord> records)
        {
            var candidates = records.Where(record => record.IsInLibrary).ToList();
            var toAdd = candidates.Where(record => !record.IsOnDevice).ToList();
            var toOverwrite = candidates.Where(record => record.DeviceDiffers).ToList();
            // Records whose device values match the library are neither added nor overwritten;
            // this count only feeds the note in the dialog.
            var alreadySynced = candidates.Count - toAdd.Count - toOverwrite.Count;

            // The split is computed first but nothing runs unless the device is free and at least
            // one library preset was selected.
            if (!CanUseDevice || candidates.Count == 0)
            {
                return;
            }

            if (toAdd.Count + toOverwrite.Count == 0)
            {
                Notify("Nothing to transfer",
                    candidates.Count == 1
                        ? "'" + candidates[0].Name + "' is already on the IP-Tester."
                        : "All selected presets are already on the IP-Tester.",
                    IpTesterNotificationKind.Information);
                return;
            }

            // Only new presets need a free slot; overwrites reuse theirs. Example: 250 on the
            // device and 6 new gives 6 > 5 and stops before anything is written.
            if (toAdd.Count > DeviceFree)
            {
                Notify("Not enough room on the IP-Tester",
                    $"{toAdd.Count} presets need a new slot, but only {DeviceFree} of {DeviceCapacity} are free. Delete presets on the IP-Tester first.",
                    IpTesterNotificationKind.Error);
                return;
            }

            // Confirm when something is overwritten or a custom preset is involved; custom presets come with a warning.
            var customInvolved = toAdd.Where(record => record.IsCustom).Concat(toOverwrite)
                .Where(record => record.IsCustom).ToList();
            // Adding BELRITO presets only, with nothing overwritten, runs without a question.
            if (customInvolved.Count > 0 || toOverwrite.Count > 0)
            {
                var items = toAdd.Select(record => $"+  {record.Name}" + (record.IsCustom ? "   (custom)" : string.Empty))
                    .Concat(toOverwrite.Select(record =>
                        $"↻  {record.Name}" + (record.IsCustom ? "   (custom)" : string.Empty) + $"   overwrites slot {record.SlotText}"))
                    .ToList();

                var notes = new List<string>();
                if (toOverwrite.Count > 0)
                {
                    notes.Add($"{toOverwrite.Count} preset(s) already exist on the IP-Tester with different values and will be overwritten.");
                }
                if (alreadySynced > 0)
                {
                    notes.Add($"{alreadySynced} preset(s) are already on the IP-Tester and are skipped.");
                }

                var dialog = new IpTesterPresetConfirmDialog(
                    Plural(toAdd.Count + toOverwrite.Count, "Transfer {0} preset to the IP-Tester?", "Transfer {0} presets to the IP-Tester?"),
                    string.Join(" ", notes),
                    items,
                    "Transfer",
                    customInvolved.Count > 0
                        ? $"{customInvolved.Count} CUSTOM PRESET(S) – NOT RELEASED BY BELRITO" : null,
                    customInvolved.Count > 0 ? CustomPresetWarning : null);

                if (!await ConfirmAsync(dialog).ConfigureAwait(true))
                {
                    return;
                }
            }

            // New presets come first with no slot so they append; overwrites carry their existing
            // slot. Appending never renumbers an existing slot, so the slots taken here stay valid
            // for the whole run.
            var work = toAdd.Select(record => (Record: record, Slot: (byte?)null))
                .Concat(toOverwrite.Select(record => (Record: record, record.DeviceId)))
                .ToList();

            var succeeded = 0;
            var failed = new List<string>();

            await RunAsync("Transferring presets to the IP-Tester", work.Count, async (report, token) =>
            {
                for (var index = 0; index < work.Count; index++)
                {
                    token.ThrowIfCancellationRequested();

                    var (presetRecord, slot) = work[index];
                    report(index, presetRecord.Name);

                    // Library is set for every record here because only IsInLibrary records were
                    // taken as candidates.
                    if (await WriteAsync(presetRecord.Library!.ToPreset(), slot, token).ConfigureAwait(true))
                    {
                        succeeded++;
                    }
                    else
                    {
                        failed.Add(presetRecord.Name);
                    }
                }
            }).ConfigureAwait(true);

            AfterDeviceChange();
            Summarize("transferred to the IP-Tester", succeeded, failed);
        }

        /// <summary>Copies device presets into the library, e.g. a modified preset 5 for safe keeping.</summary>
        public async Task<IReadOnlyList<string>> CopyToLibraryAsync(IReadOnlyList<IpTesterPresetRecord> records)
        {
            var service = IpTesterPresetService.Instance;

            // Only presets whose values on the device differ from the library are copied.
            var candidates = records.Where(record => record.IsOnDevice && !record.DeviceMatches).ToList();
            // Skipped counts matching records, so it can include records not on the device; it
            // only feeds the text of the success message.
            var skipped = records.Count(record => record.DeviceMatches);

            // When busy, the "Nothing to copy" text is shown even if there were candidates.
            if (IsBusy || candidates.Count == 0)
            {
                if (records.Count > 0)
                {
                    Notify("Nothing to copy",
                        "The selected presets are already in the library with the same values.", IpTesterNotificationKind.Information);
                }
                return Array.Empty<string>();
            }

            // Only custom presets are overwritten in place and need a confirmation; a BELRITO preset
            // is stored under a new name and replaces nothing.
            var existing = candidates.Where(record => record.IsCustom).ToList();
            if (existing.Count > 0)
            {
                var question = Plural(existing.Count,
                    "Overwrite {0} custom preset?", "Overwrite {0} custom presets?");
                const string explanation = "The IP-Tester holds different values for these custom presets. The values in the library are replaced by the values of the IP-Tester.";

                var dialog = new IpTesterPresetConfirmDialog(question, explanation, existing.Select(record => record.Name).ToList(),
                    "Overwrite", destructive: true);

                if (!await ConfirmAsync(dialog).ConfigureAwait(true))
                {
                    return Array.Empty<string>();
                }
            }

            var added = new List<string>();
            var failed = new List<string>();

            foreach (var record in candidates)
            {
                var preset = record.Stored!.Preset;

                // A BELRITO preset goes under a name the library does not hold yet; a custom preset keeps its name.
                var name = record.IsOfficial ? service.MakeUniqueName(record.Name, "IP-Tester") : record.Name;

                // Article number and RDM UID prefix are taken from the library, if it knows the preset.
                var library = record.Library;
                var copy = IpTesterPresetInfo.FromPreset(preset with { Name = name },
                    library?.ArticleNumber, library?.RdmUidPrefix);

                // Saving goes through the service, whose change event posts a Rebuild, so the
                // merged list refreshes without a call here.
                if (service.SaveCustomPreset(copy))
                {
                    added.Add(name);
                }
                else
                {
                    failed.Add(record.Name);
                }
            }

            var skippedInfo = skipped > 0 ? $" {skipped} were already in the library." : string.Empty;

            if (failed.Count == 0)
            {
                Notify("Copied to the library",
                    Plural(added.Count, "{0} preset was", "{0} presets were") + " stored as custom preset." + skippedInfo,
                    IpTesterNotificationKind.Success);
            }
            else
            {
                Notify("Copy incomplete",
                    "Could not store: " + string.Join(", ", failed) + ".",
                    IpTesterNotificationKind.Error);
            }

            return added;
        }

        /// <summary>Deletes the selected presets from the device, never from the library.</summary>
        public async Task DeleteFromDeviceAsync(IReadOnlyList<IpTesterPresetRecord> records)
        {
            // Highest slot first: the device moves the presets above a deleted one down, and that numbering has to
            // stay valid. Deleting from the bottom up would hand the next command a slot that means something else.
            var candidates = records.Where(record => record.IsOnDevice)
                .OrderByDescending(record => record.DeviceId)
                .ToList();

            if (!CanUseDevice || candidates.Count == 0)
            {
                return;
            }

            // These are presets whose values exist only on the device: either no library entry at
            // all, or a custom preset the device holds in another form.
            var customs = candidates.Where(record => record.IsDeviceOnly || (record.IsCustom && record.DeviceDiffers)).ToList();
            // This compares counts only, so "all" means as many presets as the app's copy holds.
            var everything = candidates.Count == DeviceCount;

            var outcome = everything
                ? "All presets on the IP-Tester are deleted."
                : "The presets in the app are not touched and can be transferred again at any time.";

            var dialog = new IpTesterPresetConfirmDialog(
                Plural(candidates.Count, "Delete {0} preset from the IP-Tester?", "Delete {0} presets from the IP-Tester?"),
                outcome,
                candidates.OrderBy(record => record.DeviceId).Select(record => $"{record.SlotText}  {record.Name}").ToList(),
                "Delete",
                customs.Count > 0 ? "VALUES WILL BE LOST" : null,
                customs.Count > 0
                    ? string.Join(", ", customs.Select(record => record.Name)) + " only exist(s) in this form on the IP-Tester. Copy them to the library first if you still need them."
                    : null,
                destructive: true);

            if (!await ConfirmAsync(dialog).ConfigureAwait(true))
            {
                return;
            }

            var succeeded = 0;
            var failed = new List<string>();

            await RunAsync("Deleting presets from the IP-Tester", candidates.Count, async (report, token) =>
            {
                for (var index = 0; index < candidates.Count; index++)
                {
                    token.ThrowIfCancellationRequested();

                    var presetRecord = candidates[index];
                    // The slot is read from the record before the loop's RemoveSlot calls renumber
                    // the app's copy; working from the highest slot down keeps it valid.
                    var slot = presetRecord.DeviceId!.Value;
                    report(index, presetRecord.Name);

                    var status = await IpTesterService.Instance
                        .ExecuteAsync((device, ct) => device.DeletePresetAsync(slot, ct), ReceiveStatus.Timeout, token)
                        .ConfigureAwait(true);

                    if (status == ReceiveStatus.Success)
                    {
                        // The slots above move down on the device. Keeping the app's copy in step saves reading all
                        // 255 slots again after every single deletion; the device is still what the next read returns.
                        RemoveSlot(slot);
                        succeeded++;
                    }
                    else
                    {
                        failed.Add(presetRecord.Name);
                    }
                }
            }).ConfigureAwait(true);

            AfterDeviceChange();
            Summarize("deleted from the IP-Tester", succeeded, failed);
        }

        /// <summary>Deletes custom presets from the library. The presets on the device keep their values.</summary>
        public async Task DeleteFromLibraryAsync(IReadOnlyList<IpTesterPresetRecord> records)
        {
            var customs = records.Where(record => record.IsCustom).ToList();
            if (IsBusy || customs.Count == 0)
            {
                return;
            }

            var official = records.Count(record => record.IsOfficial);
            var outcome = official > 0
                ? $"The custom presets are removed from the app. {official} selected BELRITO preset(s) cannot be deleted and are kept. Presets on the IP-Tester are not touched."
                : "The custom presets are removed from the app. Presets on the IP-Tester are not touched.";

            var dialog = new IpTesterPresetConfirmDialog(
                Plural(customs.Count, "Delete {0} custom preset?", "Delete {0} custom presets?"),
                outcome, customs.Select(record => record.Name).ToList(), "Delete", destructive: true);

            if (!await ConfirmAsync(dialog).ConfigureAwait(true))
            {
                return;
            }

            // Every custom preset is tried even after one fails; the failed names go into the
            // summary.
            var failed = customs.Where(record => !IpTesterPresetService.Instance.DeleteCustomPreset(record.Name)).Select(record => record.Name).ToList();

            Summarize("deleted from the library", customs.Count - failed.Count, failed);
        }

        /// <summary>Stores a custom preset, creating it or updating <paramref name="previousName"/>.</summary>
        public bool SaveCustom(IpTesterPresetInfo preset, string? previousName)
        {
            if (!IpTesterPresetService.Instance.SaveCustomPreset(preset, previousName))
            {
                Notify("Save failed",
                    "Custom preset '" + preset.Name + "' could not be saved.", IpTesterNotificationKind.Error);
                return false;
            }

            // Editing changes the library already; the device is only written by an explicit transfer.
            Rebuild();
            var onDevice = Find(preset.Name);
            var stale = onDevice is { IsOnDevice: true, DeviceDiffers: true } ? " The IP-Tester still holds the old values." : string.Empty;

            Notify("Preset saved",
                "'" + preset.Name + "' was saved in the library." + stale, IpTesterNotificationKind.Success);
            return true;
        }

        /// <summary>Writes the selected presets to a JSON file.</summary>
        public async Task ExportAsync(IReadOnlyList<IpTesterPresetRecord> records)
        {
            if (records.Count == 0)
            {
                return;
            }

            // A record with no library entry is exported from the device values; Stored is then
            // set because every record comes from at least one source.
            var presets = records.Select(record => record.Library ?? IpTesterPresetInfo.FromPreset(record.Stored!.Preset)).ToList();

            // The date is taken from the local clock; for a single preset, characters not allowed
            // in a file name become underscores.
            var suggested = records.Count == 1 ? SanitizeFileName(records[0].Name) + ".json" : $"IP-Tester presets {DateTime.Now:yyyy-MM-dd}.json";
            try
            {
                var file = await FileDialogService.Shared.SaveFileAsync(null,
                    "Export presets", suggested, ["json"], null).ConfigureAwait(true);
                if (file is null)
                {
                    return;
                }

                // The writer is disposed before the stream because of the reverse order of the
                // using declarations, so buffered text is flushed before the file closes.
                await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(IpTesterPresetService.Export(presets)).ConfigureAwait(true);

                Notify("Presets exported",
                    Plural(presets.Count, "{0} preset was", "{0} presets were")
                    + " written to '" + file.Name + "'.", IpTesterNotificationKind.Success);
            }
            catch (Exception exception)
            {
                LogService.Instance.Error(LogSource, "Exporting the presets failed.", exception);
                Notify("Export failed", exception.Message, IpTesterNotificationKind.Error);
            }
        }

        /// <summary>Reads a JSON file into the library and reports what it changed. Returns the new preset names.</summary>
        public async Task<IReadOnlyList<string>> ImportAsync()
        {
            try
            {
                var file = await FileDialogService.Shared.OpenFileAsync(
                    null, "Import presets", ["json"], null).ConfigureAwait(true);

                if (file is null)
                {
                    return Array.Empty<string>();
                }

                string json;
                await using (var stream = await file.OpenReadAsync().ConfigureAwait(true))
                using (var reader = new StreamReader(stream))
                {
                    json = await reader.ReadToEndAsync().ConfigureAwait(true);
                }

                // The names are taken before the import so that the new names can be found
                // afterwards by difference, renamed imports included.
                var before = IpTesterPresetService.Instance.CustomPresets.Select(preset => preset.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var result = IpTesterPresetService.Instance.Import(json);

                var details = new List<string> { Plural(result.Added,
                    "{0} preset added", "{0} presets added") };
                if (result.Skipped > 0)
                {
                    details.Add($"{result.Skipped} already present");
                }
                if (result.Renamed.Count > 0)
                {
                    details.Add($"{result.Renamed.Count} renamed because the name was taken ({string.Join(", ", result.Renamed.Select(rename => rename.NewName))})");
                }
                if (result.Invalid > 0)
                {
                    details.Add($"{result.Invalid} invalid");
                }

                // Invalid entries make the result a warning even when some presets were added.
                Notify(result.Added > 0 ? "Presets imported" : "Nothing imported",
                    string.Join(", ", details) + ".", result.Invalid > 0 ? IpTesterNotificationKind.Warning
                        : result.Added > 0 ? IpTesterNotificationKind.Success : IpTesterNotificationKind.Information);

                return IpTesterPresetService.Instance.CustomPresets.Select(preset => preset.Name).Where(name => !before.Contains(name)).ToList();
            }
            catch (Exception exception)
            {
                LogService.Instance.Error(LogSource, "Importing the presets failed.", exception);
                // Every failure, including reading the file, shows the same message; the exception
                // goes only to the log.
                Notify("Import failed", "The file does not contain valid IP-Tester presets.", IpTesterNotificationKind.Error);
                return Array.Empty<string>();
            }
        }

        private void Rebuild()
        {
            var service = IpTesterPresetService.Instance;

            var official = service.OfficialPresets.ToDictionary(preset => preset.Name, StringComparer.OrdinalIgnoreCase);
            var custom = service.CustomPresets.ToDictionary(preset => preset.Name, StringComparer.OrdinalIgnoreCase);
            var device = new Dictionary<string, IpTesterStoredPreset>(StringComparer.OrdinalIgnoreCase);
            foreach (var stored in devicePresets)
            {
                // Only the first device preset per trimmed name, compared without case, is kept; a
                // later duplicate name has no record of its own and can only be reached through
                // DevicePresets.
                device.TryAdd(stored.Preset.Name.Trim(), stored);
            }

            var names = official.Keys.Concat(custom.Keys).Concat(device.Keys).Distinct(StringComparer.OrdinalIgnoreCase);

            var records = new List<IpTesterPresetRecord>();
            records.AddRange(names.Select(name =>
            {
                var library = official.TryGetValue(name, out var officialPreset) ? officialPreset
                    : custom.TryGetValue(name, out var customPreset) ? customPreset : null;

                // A name that is neither official nor custom came from the device dictionary, so
                // the indexer cannot miss here.
                var displayName = library?.Name ?? device[name].Preset.Name.Trim();

                // A custom preset never shadows an official preset with the same name.
                return new IpTesterPresetRecord(displayName,
                    official.TryGetValue(name, out officialPreset) ? officialPreset : null,
                    official.ContainsKey(name) ? null : custom.GetValueOrDefault(name),
                    device.GetValueOrDefault(name));
            }).OrderBy(record => record.Name, StringComparer.OrdinalIgnoreCase));

            Records = records;
            recordsByName = Records.ToDictionary(record => record.Name, StringComparer.OrdinalIgnoreCase);

            OnPropertyChanged(nameof(DeviceCount));
            OnPropertyChanged(nameof(DeviceFree));
            OnPropertyChanged(nameof(CapacityText));
            OnPropertyChanged(nameof(CapacityFraction));
            OnPropertyChanged(nameof(OfficialCount));
            OnPropertyChanged(nameof(CustomCount));
            OnPropertyChanged(nameof(LibrarySourceText));
            OnPropertyChanged(nameof(IsCloudRefreshing));
            OnPropertyChanged(nameof(IsCloudOffline));

            RecordsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// After a device change the merged list is rebuilt from the app's copy of the device presets.
        /// </summary>
        private void AfterDeviceChange()
        {
            Rebuild();
            DevicePresetsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes a preset into a slot, or the next free one.</summary>
        private async Task<bool> WriteAsync(CalraNo.solmelor.Models.Preset preset, byte? slot, CancellationToken token)
        {
            var status = slot is { } existing
                ? await IpTesterService.Instance
                    .ExecuteAsync((device, ct) => device.EditPresetAsync(existing, preset, ct), ReceiveStatus.Timeout, token)
                    .ConfigureAwait(true)
                : await IpTesterService.Instance
                    .ExecuteAsync((device, ct) => device.AddPresetAsync(preset, ct), ReceiveStatus.Timeout, token)
                    .ConfigureAwait(true);

            if (status != ReceiveStatus.Success)
            {
                LogService.Instance.Warning(LogSource, $"The IP-Tester rejected preset '{preset.Name}' ({status}).");
                return false;
            }

            if (slot is { } id)
            {
                // The slot is matched by Id, not by position, so a preset the app does not know in
                // that slot leaves the app's copy unchanged.
                var position = devicePresets.FindIndex(stored => stored.Id == id);
                if (position >= 0)
                {
                    devicePresets[position] = new IpTesterStoredPreset(id, preset);
                }
            }
            else
            {
                // The device appends new presets, so the next free slot is the current count.
                devicePresets.Add(new IpTesterStoredPreset((byte)devicePresets.Count, preset));
            }
            return true;
        }

        /// <summary>Removes a slot and moves the ones above it down, the way the device does.</summary>
        private void RemoveSlot(byte slot)
        {
            // Example: with slots 0..4, removing slot 2 drops it and turns 3 and 4 into 2 and 3,
            // so the list stays dense and an Id keeps equalling its position.
            devicePresets = devicePresets.Where(stored => stored.Id != slot)
                .Select(stored => stored.Id > slot ? stored with { Id = (byte)(stored.Id - 1) } : stored).ToList();
        }

        /// <summary>
        /// Runs a device operation with progress, cancel and the busy state. A cancelled operation keeps the slots that
        /// had completed.
        /// </summary>
        private async Task RunAsync(string title, int total, Func<Action<int, string>, CancellationToken, Task> work)
        {
            IsBusy = true;

            var dialog = total > 1 ? new ProgressDialog(title, "Cancel", false) : null;
            var dialogTask = dialog?.ShowAsync();

            try
            {
                // With one item no dialog is shown, the token is None and progress reports go
                // nowhere, so a single command cannot be cancelled.
                await work((completed, name) =>
                    dialog?.ReportProgress(completed, total, $"{completed + 1} / {total} · {name}"), dialog?.CancellationToken ?? CancellationToken.None)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                LogService.Instance.Info(LogSource, $"'{title}' was cancelled by the user.");
            }
            finally
            {
                // Closing the dialog and awaiting its task before clearing IsBusy keeps the
                // commands disabled until the window is gone.
                if (dialog is not null && dialogTask is not null)
                {
                    dialog.CompleteDialog();
                    await dialogTask.ConfigureAwait(true);
                }

                IsBusy = false;
            }
        }

        private void Summarize(string action, int succeeded, List<string> failed)
        {
            if (failed.Count == 0)
            {
                Notify("Done",
                    Plural(succeeded, "{0} preset was", "{0} presets were")
                    + $" {action}.", IpTesterNotificationKind.Success);
            }
            else if (succeeded > 0)
            {
                Notify("Partly done",
                    $"{succeeded} {action}, failed: {string.Join(", ", failed)}.",
                    IpTesterNotificationKind.Warning);
            }
            else
            {
                Notify("Failed",
                    $"Nothing was {action}. Failed: {string.Join(", ", failed)}.",
                    IpTesterNotificationKind.Error);
            }
        }

        private static async Task<bool> ConfirmAsync(IpTesterPresetConfirmDialog dialog)
        {
            var result = await dialog.ShowAsync().ConfigureAwait(true);
            // A dismissed dialog, given as null or without a value, counts as a refusal.
            return result is { HasValue: true, Value: true };
        }

        /// <summary>
        /// The numbers are formatted with the invariant culture, so the count has no
        /// culture-specific digits.
        /// </summary>
        private static string Plural(int count, string singular, string plural) =>
            string.Format(CultureInfo.InvariantCulture, count == 1 ? singular : plural, count);

        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        }

        private void Notify(string title, string message, IpTesterNotificationKind kind) =>
            NotificationRequested?.Invoke(this, new IpTesterNotification(title, message, kind));
    }
}
