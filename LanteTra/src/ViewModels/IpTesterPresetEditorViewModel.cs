using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CalraNo.solmelor.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteTra.Models.IpTester;
using LanteTra.Services;

namespace LanteTra.ViewModels;

/// <summary>
/// Zeigt eine Vorgabe und bearbeitet eigene Vorgaben: Art des Vorgangs, Einstellungen und Ablauf. Die Eingaben
/// werden vor dem Speichern geprüft.
/// </summary>
public sealed partial class IpTesterPresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// 1 mBar equals 100 Pa. Inputs are in millibar and stored values are in pascal.
    /// </summary>
    private const float PascalPerMillibar = 100f;

    private readonly IpTesterPresetWorkspace workspace;

    private string originalName;

    /// <summary>
    /// Meldet den Namen einer Vorgabe, die gespeichert wurde.
    /// </summary>
    public event EventHandler<string> PresetCreated;

    /// <summary>
    /// Meldet, dass eine Vorgabe gelöscht wurde.
    /// </summary>
    public event EventHandler PresetDeleted;

    /// <summary>
    /// Warnhinweis zu eigenen Vorgaben.
    /// </summary>
    public string CustomPresetWarning
             => "Custom presets are not released by LUXORA. Wrong values can damage or destroy the fixture during the test. Check every value before you use them.";

    /// <summary>
    /// Die Vorgabe, die gezeigt wird.
    /// </summary>
    [ObservableProperty]
    private IpTesterPresetRecord record;

    partial void OnRecordChanged(IpTesterPresetRecord value) => this.RefreshActions();

    /// <summary>
    /// Gesetzt, solange Eingaben gemacht werden.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyPropertyChangedFor(nameof(ShowDetails))]
    private bool isEditing;

    /// <summary>
    /// Gesetzt, wenn die Vorgabe neu angelegt wird.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditTitle))]
    private bool isNew;

    public bool ShowEmpty => Record is null && !IsEditing;
    public bool ShowDetails => Record is not null && !IsEditing;

    /// <summary>
    /// Zeigt, dass die Vorgabe vom Hersteller stammt und sich nicht ändern lässt.
    /// </summary>
    public bool ShowOfficialBanner => Record is { IsOfficial: true };

    /// <summary>
    /// Zeigt, dass die Vorgabe nicht vom Hersteller stammt.
    /// </summary>
    public bool ShowUnverifiedBanner => Record is { IsOfficial: false };

    /// <summary>
    /// Unterscheidet eine eigene Vorgabe von einer, die nur auf dem Gerät steht.
    /// </summary>
    public string UnverifiedTitle
        => Record is { IsDeviceOnly: true }
            ? "UNKNOWN PRESET – ONLY ON THE IP-TESTER"
            : "CUSTOM PRESET – NOT RELEASED BY LUXORA";

    /// <summary>
    /// Text für die Kennzeichnung einer vom Hersteller vorgegebenen Vorgabe.
    /// </summary>
    public string OfficialText
    {
        get
        {
            var record = Record;
            return record is not null && !string.IsNullOrEmpty(record.ModifiedAtText)
                ? $"Released by LUXORA · last changed {record.ModifiedAtText} · read only"
                : "Released by LUXORA · read only";
        }
    }

    [RelayCommand]
    private Task TransferAsync()
        => Record is { } current ? this.workspace.TransferToDeviceAsync([current]) : Task.CompletedTask;

    /// <summary>
    /// Zeigt die Übertragung an das Gerät nur für eine Vorgabe aus der Bibliothek.
    /// </summary>
    public bool ShowTransfer => Record is { IsInLibrary: true };

    /// <summary>
    /// Nur möglich, wenn am Gerät etwas anderes steht; eine gleiche Vorgabe ist schon übertragen.
    /// </summary>
    public bool CanTransfer => Record is { IsInLibrary: true, DeviceMatches: false } && this.workspace.CanUseDevice;

    /// <summary>
    /// Beschriftung der Übertragung an das Gerät.
    /// </summary>
    public string TransferText
        => Record is not { } record
            ? "TRANSFER TO IP-TESTER"
            : record.DeviceMatches
                ? "ON THE IP-TESTER"
                : record.IsDeviceModified
                    ? "RESTORE LUXORA VALUES ON IP-TESTER"
                    : record.DeviceDiffers
                        ? "OVERWRITE ON IP-TESTER"
                        : "TRANSFER TO IP-TESTER";

    [RelayCommand]
    private async Task CopyToLibraryAsync()
    {
        if (Record is not { } current)
        {
            return;
        }

        var names = await this.workspace.CopyToLibraryAsync([current]);
        // Only the first created name is reported, because a single record is copied.
        if (names.Count > 0)
        {
            PresetCreated?.Invoke(this, names[0]);
        }
    }

    /// <summary>
    /// Zeigt die Übernahme in die Bibliothek nur, wenn die Vorgabe auf dem Gerät steht und dort abweicht.
    /// </summary>
    public bool ShowCopyToLibrary => Record is { IsOnDevice: true, DeviceMatches: false };

    /// <summary>
    /// Beschriftung der Übernahme in die Bibliothek.
    /// </summary>
    public string CopyToLibraryText
        => Record is not { } record
            ? "Copy to library"
            : record.IsDeviceModified
                ? "Save IP-Tester values as custom preset"
                : record.IsCustom
                    ? "Take over IP-Tester values"
                    : "Copy to library";

    [RelayCommand]
    private async Task DeleteFromDeviceAsync()
    {
        if (Record is not { } current)
        {
            return;
        }

        await this.workspace.DeleteFromDeviceAsync([current]);
        // After deleting from the device, the view is only closed when the preset is gone from the
        // device. If it is still in the library, it stays on screen with its updated state.
        var found = this.workspace.Find(current.Name);
        if (found is null || (!found.IsInLibrary && !found.IsOnDevice))
        {
            PresetDeleted?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private async Task DeleteFromLibraryAsync()
    {
        if (Record is not { } current)
        {
            return;
        }

        await this.workspace.DeleteFromLibraryAsync([current]);
        // The preset counts as deleted only when no custom entry with this name remains in the
        // service.
        if (IpTesterPresetService.Instance.FindCustom(current.Name) is null)
        {
            PresetDeleted?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private Task ExportAsync()
        => Record is { } current ? this.workspace.ExportAsync([current]) : Task.CompletedTask;

    /// <summary>
    /// Nur möglich bei einer eigenen Vorgabe.
    /// </summary>
    public bool ShowEdit => Record is { IsCustom: true };

    /// <summary>
    /// Nur möglich, wenn die Vorgabe auf dem Gerät steht.
    /// </summary>
    public bool ShowDeleteFromDevice => Record is { IsOnDevice: true };

    /// <summary>
    /// Nur möglich bei einer eigenen Vorgabe.
    /// </summary>
    public bool ShowDeleteFromLibrary => Record is { IsCustom: true };

    /// <summary>
    /// Gesetzt, wenn das Gerät verwendet werden kann.
    /// </summary>
    public bool CanUseDevice => this.workspace.CanUseDevice;

    /// <summary>
    /// Aktualisiert alle Hinweise nach einer Änderung.
    /// </summary>
    private void RefreshActions()
    {
        // These properties all derive from Record or workspace state and have no change
        // notification of their own.
        foreach (string name in new[]
        {
            nameof(ShowEmpty), nameof(ShowDetails), nameof(ShowOfficialBanner), nameof(ShowUnverifiedBanner),
            nameof(UnverifiedTitle), nameof(OfficialText), nameof(ShowTransfer), nameof(CanTransfer), nameof(TransferText),
            nameof(ShowCopyToLibrary), nameof(CopyToLibraryText), nameof(ShowEdit), nameof(ShowDeleteFromDevice),
            nameof(ShowDeleteFromLibrary), nameof(CanUseDevice), nameof(IsIdle), nameof(CanSave)
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Nur möglich, solange keine andere Aktion läuft.
    /// </summary>
    public bool IsIdle => !this.workspace.IsBusy;

    public IpTesterPresetEditorViewModel(IpTesterPresetWorkspace workspace)
    {
        this.workspace = workspace;
        // EditMode is set before any use, because ShowPressure and ShowVacuum dereference it.
        this.editMode = this.ModeOptions[0];
        // CanTransfer, IsIdle and CanSave depend on the workspace, so their bindings are refreshed
        // whenever it changes device access or busy state.
        workspace.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IpTesterPresetWorkspace.CanUseDevice) or nameof(IpTesterPresetWorkspace.IsBusy))
            {
                RefreshActions();
            }
        };
    }

    /// <summary>
    /// Eingegebener Name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NameCounter))]
    private string editName = string.Empty;

    /// <summary>
    /// Eingegebene Hinweise zur Ausführung.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExecutionInfoCounter))]
    private string editExecutionInfo = string.Empty;

    /// <summary>
    /// Eingegebener Zieldruck in Millibar.
    /// </summary>
    [ObservableProperty]
    private string pressureTarget = string.Empty;

    /// <summary>
    /// Eingegebene erlaubte Leckage beim Druck in Millibar.
    /// </summary>
    [ObservableProperty]
    private string pressureLeakage = string.Empty;

    /// <summary>
    /// Eingegebene Haltezeit beim Druck in Sekunden.
    /// </summary>
    [ObservableProperty]
    private string pressureHold = string.Empty;

    /// <summary>
    /// Eingegebene Zeitgrenze beim Druck in Sekunden.
    /// </summary>
    [ObservableProperty]
    private string pressureTimeout = string.Empty;

    /// <summary>
    /// Eingegebenes Zielvakuum in Millibar.
    /// </summary>
    [ObservableProperty]
    private string vacuumTarget = string.Empty;

    /// <summary>
    /// Eingegebene erlaubte Leckage beim Vakuum in Millibar.
    /// </summary>
    [ObservableProperty]
    private string vacuumLeakage = string.Empty;

    /// <summary>
    /// Eingegebene Haltezeit beim Vakuum in Sekunden.
    /// </summary>
    [ObservableProperty]
    private string vacuumHold = string.Empty;

    /// <summary>
    /// Eingegebene Zeitgrenze beim Vakuum in Sekunden.
    /// </summary>
    [ObservableProperty]
    private string vacuumTimeout = string.Empty;

    /// <summary>
    /// Überschrift der Bearbeitung.
    /// </summary>
    public string EditTitle => this.IsNew ? "NEW CUSTOM PRESET" : "EDIT CUSTOM PRESET";

    /// <summary>
    /// Die Arten des Vorgangs zur Auswahl.
    /// </summary>
    public IReadOnlyList<IpTesterModeOption> ModeOptions { get; } = new[]
    {
        new IpTesterModeOption(TestMode.Pressure, IpTesterControlViewModel.FormatMode(TestMode.Pressure)),
        new IpTesterModeOption(TestMode.PressureAndVacuum, IpTesterControlViewModel.FormatMode(TestMode.PressureAndVacuum)),
        new IpTesterModeOption(TestMode.Vacuum, IpTesterControlViewModel.FormatMode(TestMode.Vacuum))
    };

    /// <summary>
    /// Die Produkte zur Auswahl.
    /// </summary>
    public ObservableCollection<IpTesterProductOption> ProductOptions { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPressure))]
    [NotifyPropertyChangedFor(nameof(ShowVacuum))]
    private IpTesterModeOption editMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApplyProductValues))]
    private IpTesterProductOption editProduct;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowErrors))]
    private bool saveAttempted;

    /// <summary>
    /// Zeigt die Druck-Felder nur bei einer Art des Vorgangs, die den Druck verwendet.
    /// </summary>
    public bool ShowPressure => IpTesterPresetComparison.UsesPressure(this.EditMode.Mode);

    /// <summary>
    /// Zeigt die Vakuum-Felder nur bei einer Art des Vorgangs, die das Vakuum verwendet.
    /// </summary>
    public bool ShowVacuum => IpTesterPresetComparison.UsesVacuum(this.EditMode.Mode);

    /// <summary>
    /// Wie viele Zeichen der Name verwendet.
    /// </summary>
    public string NameCounter => $"{this.EditName.Trim().Length} / {IpTesterPresetService.NameMaxLength}";

    /// <summary>
    /// Wie viele Zeichen die Hinweise zur Ausführung verwenden.
    /// </summary>
    public string ExecutionInfoCounter => $"{this.EditExecutionInfo.Trim().Length} / {IpTesterPresetService.ExecutionInfoMaxLength}";

    /// <summary>
    /// False for the option without a product, which has a null Product.
    /// </summary>
    public bool CanApplyProductValues => this.EditProduct?.Product is not null;

    /// <summary>
    /// Gefundene Fehler der Eingaben.
    /// </summary>
    public ObservableCollection<string> Errors { get; } = [];

    /// <summary>
    /// Gefundene Warnungen zu den Eingaben.
    /// </summary>
    public ObservableCollection<string> Warnings { get; } = [];

    public bool HasErrors => this.Errors.Count > 0;
    public bool HasWarnings => this.Warnings.Count > 0;

    /// <summary>
    /// Die Fehler erst nach dem ersten Speicherversuch zeigen.
    /// </summary>
    public bool ShowErrors => this.SaveAttempted && this.HasErrors;

    /// <summary>
    /// Gesetzt, wenn gespeichert werden kann.
    /// </summary>
    public bool CanSave => this.IsEditing && !this.workspace.IsBusy;

    /// <summary>
    /// Beginnt einen neuen leeren Eintrag.
    /// </summary>
    public void StartNew()
        => this.BeginEdit(true, string.Empty, null, null, null);

    [RelayCommand]
    private void Edit()
    {
        // Only custom presets carry editable info; anything else ignores the command.
        if (this.Record?.Custom is not { } info)
        {
            return;
        }

        this.BeginEdit(false, info.Name, info.ToPreset(), info.ArticleNumber, info.Name);
    }

    [RelayCommand]
    private void Duplicate()
    {
        if (this.Record is not { } record)
        {
            return;
        }

        // A duplicate is always saved as new under a unique name and keeps the product of the
        // library entry, if there is one.
        string name = IpTesterPresetService.Instance.MakeUniqueName(record.Name, "copy");
        this.BeginEdit(true, name, record.EffectivePreset, record.Library?.ArticleNumber, null);
    }

    [RelayCommand]
    private void ApplyProductValues()
    {
        // The option without a product does nothing. Otherwise the product's values overwrite
        // every input except name and product.
        if (this.EditProduct?.Product is { } product)
        {
            this.FillValues(product.ToPreset());
        }
    }

    [RelayCommand]
    private void Save()
    {
        this.Validate();
        this.SaveAttempted = true;
        // Validate runs first so a save never relies on an older error list. ParseNumber in
        // TryBuild throws on text that TryValue rejects, so it may only run when HasErrors is
        // false.
        if (!this.CanSave || this.HasErrors || !this.TryBuild(out IpTesterPresetInfo info))
        {
            return;
        }

        if (!this.workspace.SaveCustom(info, this.originalName))
        {
            return;
        }

        // Editing ends only when SaveCustom succeeds. On failure the inputs stay, so the user can
        // correct them.
        this.IsEditing = false;
        this.RefreshActions();
        this.PresetCreated?.Invoke(this, info.Name);
    }

    [RelayCommand]
    private void Cancel()
    {
        this.IsEditing = false;
        this.RefreshActions();
    }

    /// <summary>
    /// Beginnt die Bearbeitung mit diesen Vorlagen.
    /// </summary>
    private void BeginEdit(bool isNew, string name, Preset preset, string? articleNumber, string? original)
    {
        // The original name tells SaveCustom which stored preset is being replaced. It stays null
        // for a new preset or a duplicate.
        this.originalName = original;
        this.IsNew = isNew;

        this.ProductOptions.Clear();
        // The first option has no product and stands for "no product". It is the fallback when no
        // article number matches, so ProductOptions[0] always exists here.
        this.ProductOptions.Add(new IpTesterProductOption(null));
        foreach (IpTesterPresetInfo product in IpTesterPresetService.Instance.Products)
        {
            this.ProductOptions.Add(new IpTesterProductOption(product));
        }

        // Article numbers are compared without regard to case. A null articleNumber matches no
        // product and falls back to the empty option.
        this.EditProduct = this.ProductOptions.FirstOrDefault(
            option => option.Product is { } product
                      && string.Equals(product.ArticleNumber, articleNumber, StringComparison.OrdinalIgnoreCase)) ?? this.ProductOptions[0];

        this.EditName = name;
        if (preset is not null)
        {
            this.FillValues(preset);
        }
        else
        {
            this.EditMode = this.ModeOptions[0];
            this.EditExecutionInfo = string.Empty;
            this.PressureTarget = this.PressureLeakage = this.PressureHold = this.PressureTimeout = string.Empty;
            this.VacuumTarget = this.VacuumLeakage = this.VacuumHold = this.VacuumTimeout = string.Empty;
        }

        // IsEditing is set only after all fields are filled, so the assignments above do not each
        // trigger validation through OnPropertyChanged. A single Validate call follows, and
        // SaveAttempted is reset so errors stay hidden until the next save.
        this.IsEditing = true;
        this.SaveAttempted = false;
        this.Validate();
        this.RefreshActions();
    }

    /// <summary>
    /// Füllt die Eingaben mit bekannten Werten.
    /// </summary>
    private void FillValues(Preset preset)
    {
        // A mode that is not among ModeOptions falls back to the first option. Fields of a stage
        // the mode does not use are cleared.
        this.EditMode = this.ModeOptions.FirstOrDefault(option => option.Mode == preset.Mode) ?? this.ModeOptions[0];
        this.EditExecutionInfo = preset.ExecutionInfo.Trim();

        bool pressure = IpTesterPresetComparison.UsesPressure(preset.Mode);
        this.PressureTarget = pressure ? FormatMillibar(preset.Pressure.TargetValuePa) : string.Empty;
        this.PressureLeakage = pressure ? FormatMillibar(preset.Pressure.MaxLeakagePa) : string.Empty;
        this.PressureHold = pressure ? FormatNumber(preset.Pressure.HoldTimeSeconds) : string.Empty;
        this.PressureTimeout = pressure ? FormatNumber(preset.Pressure.TimeoutSeconds) : string.Empty;

        bool vacuum = IpTesterPresetComparison.UsesVacuum(preset.Mode);
        // The device stores the vacuum target as a negative pascal value, while the field shows
        // its magnitude. TryBuild negates it again, so -50000 Pa shows as "500" and saves back as
        // -50000.
        this.VacuumTarget = vacuum ? FormatMillibar(Math.Abs(preset.Vacuum.TargetValuePa)) : string.Empty;
        this.VacuumLeakage = vacuum ? FormatMillibar(preset.Vacuum.MaxLeakagePa) : string.Empty;
        this.VacuumHold = vacuum ? FormatNumber(preset.Vacuum.HoldTimeSeconds) : string.Empty;
        this.VacuumTimeout = vacuum ? FormatNumber(preset.Vacuum.TimeoutSeconds) : string.Empty;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Validation only runs while editing and only for input fields. Validate itself raises
        // HasErrors, ShowErrors and CanSave, and those are not in EditProperties, so this does not
        // recurse.
        if (this.IsEditing && e.PropertyName is not null && EditProperties.Contains(e.PropertyName))
        {
            this.Validate();
        }
    }

    // Alle Eigenschaften, deren Änderung die Eingaben prüft.
    private static readonly HashSet<string> EditProperties = new()
    {
        nameof(EditName), nameof(EditExecutionInfo), nameof(EditMode),
        nameof(PressureTarget), nameof(PressureLeakage), nameof(PressureHold), nameof(PressureTimeout),
        nameof(VacuumTarget), nameof(VacuumLeakage), nameof(VacuumHold), nameof(VacuumTimeout)
    };

    /// <summary>
    /// Prüft die Eingaben und füllt die Fehler und Warnungen.
    /// </summary>
    private void Validate()
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        IpTesterPresetService service = IpTesterPresetService.Instance;

        // For a new preset no old name is passed, so any existing name counts as taken. When
        // editing, the preset's own original name is allowed.
        string nameError = service.ValidateCustomName(this.EditName, this.IsNew ? null : this.originalName);
        if (nameError is not null)
        {
            errors.Add(nameError);
        }

        string info = this.EditExecutionInfo.Trim();
        // The limit counts characters after trimming, which matches ExecutionInfoCounter. The
        // ASCII check is only reached when the length is within the limit, so at most one of these
        // two errors is shown.
        if (info.Length > IpTesterPresetService.ExecutionInfoMaxLength)
        {
            errors.Add($"The execution info may have at most {IpTesterPresetService.ExecutionInfoMaxLength} characters.");
        }
        else if (info.Any(character => character > 127))
        {
            errors.Add("The execution info may only contain ASCII characters (no umlauts or special characters).");
        }

        if (this.ShowPressure)
        {
            ValidateStage("Pressure", this.PressureTarget, this.PressureLeakage, this.PressureHold, this.PressureTimeout,
                          service.MaxOfficialPressurePa, errors, warnings);
        }

        if (this.ShowVacuum)
        {
            ValidateStage("Vacuum", this.VacuumTarget, this.VacuumLeakage, this.VacuumHold, this.VacuumTimeout,
                          service.MaxOfficialVacuumPa, errors, warnings);
        }

        Replace(this.Errors, errors);
        Replace(this.Warnings, warnings);
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(ShowErrors));
        OnPropertyChanged(nameof(CanSave));
    }

    /// <summary>
    /// Prüft die Werte einer Stufe und warnt bei Werten, die über allen Vorgaben des Herstellers liegen.
    /// </summary>
    private static void ValidateStage(string stage, string target, string leakage, string hold, string timeout,
                                      float maxOfficialPa, List<string> errors, List<string> warnings)
    {
        bool targetOk = TryValue(target, stage + " target", true, errors, out float targetMillibar);
        bool leakageOk = TryValue(leakage, stage + " max. leakage", false, errors, out float leakageMillibar);
        // Hold time and timeout are only checked for errors. Their values feed no warning.
        _ = TryValue(hold, stage + " hold time", true, errors, out _);
        _ = TryValue(timeout, stage + " timeout", true, errors, out _);

        float maxMillibar = maxOfficialPa / PascalPerMillibar;
        // A maximum of 0 or less means the manufacturer presets give no limit, so the warning is
        // skipped. For example, 60000 Pa gives 600 mBar, and a target of 750 produces the warning.
        if (targetOk && maxMillibar > 0 && targetMillibar > maxMillibar)
        {
            warnings.Add($"{stage} target {FormatNumber(targetMillibar)} mBar is higher than in any LUXORA preset (max. {FormatNumber(maxMillibar)} mBar).");
        }

        // This is a warning, not an error: saving still works when the leakage is at least as
        // large as the target.
        if (targetOk && leakageOk && leakageMillibar >= targetMillibar)
        {
            warnings.Add($"{stage}: the allowed leakage is not smaller than the target, so a leak can hardly be detected.");
        }
    }

    /// <summary>
    /// Prüft eine Eingabe als Zahl und füllt den Fehler, wenn sie nicht stimmt.
    /// </summary>
    private static bool TryValue(string text, string label, bool positive, List<string> errors, out float value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            errors.Add($"Enter the {label.ToLowerInvariant()}.");
            return false;
        }

        // A comma is turned into a dot and the invariant culture is used, so "1,5" and "1.5" both
        // read as 1.5 whatever the system culture. NaN and infinity parse successfully, so they
        // are rejected separately.
        if (!float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || float.IsNaN(value) || float.IsInfinity(value))
        {
            errors.Add($"The {label.ToLowerInvariant()} is not a number.");
            return false;
        }

        // Leakage may be 0; target, hold time and timeout must be greater than 0. A negative value
        // is always an error.
        if (value < 0 || (positive && value == 0))
        {
            errors.Add($"The {label.ToLowerInvariant()} must be {(positive ? "greater than 0" : "0 or more")}.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Liest die Eingaben und baut daraus die Vorgabe.
    /// </summary>
    private bool TryBuild(out IpTesterPresetInfo info)
    {
        IpTesterPresetInfo product = this.EditProduct?.Product;
        info = new IpTesterPresetInfo
        {
            Name = this.EditName.Trim(),
            ExecutionInfo = this.EditExecutionInfo.Trim(),
            ArticleNumber = product?.ArticleNumber ?? string.Empty,
            RdmUidPrefix = product?.RdmUidPrefix,
            Pressure = this.ShowPressure
                ? new IpTesterPressureStageJson
                  {
                      TargetValuePa = ParseNumber(this.PressureTarget) * PascalPerMillibar,
                      MaxLeakagePa = ParseNumber(this.PressureLeakage) * PascalPerMillibar,
                      HoldTimeSeconds = ParseNumber(this.PressureHold),
                      TimeoutSeconds = ParseNumber(this.PressureTimeout)
                  }
                : null,
            Vacuum = this.ShowVacuum
                ? new IpTesterVacuumStageJson
                  {
                      TargetValuePa = -ParseNumber(this.VacuumTarget) * PascalPerMillibar,
                      MaxLeakagePa = ParseNumber(this.VacuumLeakage) * PascalPerMillibar,
                      HoldTimeSeconds = ParseNumber(this.VacuumHold),
                      TimeoutSeconds = ParseNumber(this.VacuumTimeout)
                  }
                : null
        };

        return true;
    }

    /// <summary>
    /// Liest den Text als Zahl.
    /// </summary>
    internal static float ParseNumber(string text)
        => float.Parse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Ersetzt die angezeigten Texte.
    /// </summary>
    private static void Replace(ObservableCollection<string> target, List<string> items)
    {
        // An unchanged list is left alone so that views bound to the collection do not rebuild on
        // every keystroke.
        if (target.SequenceEqual(items))
        {
            return;
        }

        target.Clear();
        foreach (string item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Stellt einen Druck in Millibar dar.
    /// </summary>
    private static string FormatMillibar(float pascal) => FormatNumber(pascal / PascalPerMillibar);

    /// <summary>
    /// Stellt eine Zahl ohne unnötige Stellen dar.
    /// </summary>
    private static string FormatNumber(float value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);
}
