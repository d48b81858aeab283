/*
 * Runs leak tests and dehumidify cycles on the IP-Tester from a device preset, from manual
 * parameters or with no parameters, and follows each run live. StartAsync clears the plot, reads
 * the stored result count, sends the parameters and the start request through IpTesterService, and
 * sets the run flags only once the device accepts. Status snapshots from the service are posted to
 * the UI thread in OnStatusChanged, which updates the pressure and stage time, advances the stage
 * checklist and appends live plot points while a result is awaited. After at least one busy
 * snapshot, four Ready snapshots in a row finish the run: FinishRun reports a stop or a finished
 * dehumidify cycle, or waits until the result count rises, then reads the newest result and
 * downloads its curve. Manual parameters are mirrored into the settings and saved one second after
 * the last edit, and the run flags, the device status and the name check together decide whether
 * Start can execute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalraNo.solmelor;
using CalraNo.solmelor.Models;
using LanteTra.Models.IpTester;
using LanteTra.Services;
using LanteTra.UserControls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace LanteTra.ViewModels;

/// <summary>
/// Starts a leak test, either from a preset stored on the device or with manually
/// entered parameters, and follows the running test in real time. Starting is blocked
/// while the device is busy.
/// </summary>
/// <remarks>
/// While a test runs, the status of the device arrives through <see cref="IpTesterService"/>. The
/// pressure is plotted as it is measured. Once the device goes back to
/// <see cref="DeviceStatus.Ready"/> the new result is read and evaluated, a dehumidify
/// run only reports completion.
/// </remarks>
public sealed partial class IpTesterControlViewModel : IpTesterSectionViewModel
{
	/// <summary>
	/// Source tag passed with every log entry this view model writes.
	/// </summary>
	private const string LogSource = "IPTester";
	/// <summary>
	/// Converts between the pascal values of the device and the millibar values of the UI: a manual
	/// target of 200 mBar is sent as 20000, and a snapshot pressure of 1234 is shown as 12.3.
	/// </summary>
	private const float PascalPerMillibar = 100f;
	/// <summary>
	/// Placeholder shown in the text fields while no value is available.
	/// </summary>
	private const string NoValue = "–";

	/// <summary>
	/// A change to any of these can alter the stage list or the target lines of the selected run,
	/// so OnPropertyChanged calls RefreshPlan for each of them.
	/// </summary>
	private static readonly HashSet<string> PlanProperties = new()
	{
		nameof(SelectedMode), nameof(SelectedPreset), nameof(ManualMode),
		nameof(PressureTargetMillibar), nameof(PressureMaxLeakageMillibar), nameof(PressureHoldTimeSeconds), nameof(PressureTimeoutSeconds),
		nameof(VacuumTargetMillibar), nameof(VacuumMaxLeakageMillibar), nameof(VacuumHoldTimeSeconds), nameof(VacuumTimeoutSeconds)
	};

	/// <summary>
	/// The same names as PlanProperties without SelectedMode and SelectedPreset; a change to any of
	/// them leads to StoreManualParameters.
	/// </summary>
	private static readonly HashSet<string> ManualProperties = new()
	{
		nameof(ManualMode),
		nameof(PressureTargetMillibar), nameof(PressureMaxLeakageMillibar), nameof(PressureHoldTimeSeconds), nameof(PressureTimeoutSeconds),
		nameof(VacuumTargetMillibar), nameof(VacuumMaxLeakageMillibar), nameof(VacuumHoldTimeSeconds), nameof(VacuumTimeoutSeconds)
	};

	/// <summary>
	/// Besides its generated notifications, a change also refreshes the plan, the suggested name
	/// and ShowResultName through OnPropertyChanged.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsPresetMode), nameof(IsManualMode), nameof(IsDehumidifyMode), nameof(StartButtonText))]
	private IpTesterControlMode selectedMode;

	/// <summary>Maximum number of characters a test name may have on the device.</summary>
	public const int ResultNameMaxLength = 64;

	/// <summary>
	/// Every change passes through OnResultNameChanged, which decides whether the text counts as a
	/// user edit and re-checks whether Start can execute.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ResultNameError), nameof(HasResultNameError))]
	private string resultName = string.Empty;

	/// <summary>
	/// The name the run would get when the field is left empty or reset. Filled in
	/// automatically from the date and the selected mode or preset.
	/// </summary>
	[ObservableProperty]
	private string suggestedResultName = string.Empty;

	/// <summary>
	/// True once the user typed their own test name. While false the field follows the
	/// generated suggestion whenever the mode or the preset changes.
	/// </summary>
	[ObservableProperty]
	private bool isResultNameCustom;

	/// <summary>
	/// Set while the code writes ResultName itself, so that OnResultNameChanged does not treat the
	/// write as a user edit.
	/// </summary>
	private bool isUpdatingResultName;

	/// <summary>Presets stored on the device.</summary>
	public ObservableCollection<IpTesterPresetEntry> Presets { get; } = new();

	/// <summary>
	/// Only used in Preset mode; SetPresets keeps this selection across reloads by matching the
	/// preset name.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasSelectedPreset))]
	private IpTesterPresetEntry? selectedPreset;

	/// <summary>
	/// Starts true and stays true until SetPresets receives a non-empty list.
	/// </summary>
	[ObservableProperty]
	private bool hasNoPresets = true;

	/// <summary>The test modes that can be entered manually. Dehumidify has no parameters.</summary>
	public IReadOnlyList<IpTesterModeOption> ManualModeOptions { get; } = new[]
	{
		new IpTesterModeOption(TestMode.Pressure, FormatMode(TestMode.Pressure)),
		new IpTesterModeOption(TestMode.Vacuum, FormatMode(TestMode.Vacuum)),
		new IpTesterModeOption(TestMode.PressureAndVacuum, FormatMode(TestMode.PressureAndVacuum))
	};

	/// <summary>
	/// Normally set through SelectedManualModeOption; it decides which parameter groups are shown,
	/// stored and sent to the device.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowPressureParameters), nameof(ShowVacuumParameters))]
	private TestMode manualMode = TestMode.Pressure;

	/// <summary>
	/// Manual values are held in millibar and seconds; ManualPressure and ManualVacuum convert the
	/// pressures to pascal only when a run configuration is built.
	/// </summary>
	[ObservableProperty]
	private float pressureTargetMillibar = 200f;

	[ObservableProperty]
	private float pressureMaxLeakageMillibar = 20f;

	[ObservableProperty]
	private float pressureHoldTimeSeconds = 30f;

	[ObservableProperty]
	private float pressureTimeoutSeconds = 10f;

	/// <summary>
	/// The vacuum target is kept as a negative value; the default of -200 mBar is sent as -20000.
	/// </summary>
	[ObservableProperty]
	private float vacuumTargetMillibar = -200f;

	[ObservableProperty]
	private float vacuumMaxLeakageMillibar = 20f;

	[ObservableProperty]
	private float vacuumHoldTimeSeconds = 30f;

	[ObservableProperty]
	private float vacuumTimeoutSeconds = 10f;

	/// <summary>The stages of the selected run, shown as a checklist next to the plot.</summary>
	public ObservableCollection<IpTesterStageStep> Steps { get; } = new();

	/// <summary>
	/// Index into Steps of the stage currently marked active, or -1 while none is; SetSteps resets
	/// it.
	/// </summary>
	private int activeStepIndex = -1;

	public bool ShowPressureParameters
	{
		get
		{
			var mode = ManualMode;
			return mode == TestMode.Pressure || mode == TestMode.PressureAndVacuum;
		}
	}

	public bool ShowVacuumParameters
	{
		get
		{
			var mode = ManualMode;
			return mode == TestMode.Vacuum || mode == TestMode.PressureAndVacuum;
		}
	}

	/// <summary>
	/// A new object is built from the current fields on every read, so a configuration captured at
	/// start is not changed by later edits to the fields.
	/// </summary>
	private PressureParameters ManualPressure => new(
		PressureTargetMillibar * PascalPerMillibar,
		PressureMaxLeakageMillibar * PascalPerMillibar,
		PressureHoldTimeSeconds,
		PressureTimeoutSeconds);

	private VacuumParameters ManualVacuum => new(
		VacuumTargetMillibar * PascalPerMillibar,
		VacuumMaxLeakageMillibar * PascalPerMillibar,
		VacuumHoldTimeSeconds,
		VacuumTimeoutSeconds);

	/// <summary>
	/// Raised by the ReloadPresets command; this class loads no presets itself and only receives
	/// the list through SetPresets.
	/// </summary>
	public event EventHandler? ReloadPresetsRequested;
	/// <summary>
	/// Raised through Notify for result messages and errors.
	/// </summary>
	public event EventHandler<IpTesterNotification>? NotificationRequested;
	/// <summary>
	/// Raised before a stored curve is downloaded; the download uses the request's Progress and
	/// CancellationToken, and Complete is called when it ends.
	/// </summary>
	public event EventHandler<IpTesterProgressRequest>? ProgressRequested;

	/// <summary>
	/// Any status other than Ready counts as a running test and disables Start; a missing snapshot
	/// is also mapped to Ready.
	/// </summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(StartCommand))]
	[NotifyPropertyChangedFor(nameof(IsTestRunning), nameof(StatusText), nameof(StatusBrush))]
	private DeviceStatus deviceStatus = DeviceStatus.Ready;

	/// <summary>
	/// False while the service delivers no snapshot, in which case StatusText reads "No status" and
	/// StatusBrush uses the offline color.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusBrush))]
	private bool hasStatus;

	[ObservableProperty]
	private string currentPressureValue = NoValue;

	[ObservableProperty]
	private double stageProgress;

	[ObservableProperty]
	private bool showStageProgress;

	[ObservableProperty]
	private string stageTimeText = NoValue;

	[ObservableProperty]
	private string statusMessage = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasLastResult), nameof(LastResultBadge), nameof(LastResultCaption), nameof(LastResultBrush))]
	private TestResult? lastResult;

	[ObservableProperty]
	private string lastResultName = string.Empty;

	/// <summary>
	/// The last build stage seen, Preparing or Creating, so that UpdateStageTime can pick the
	/// vacuum or the pressure hold time during Holding; the Preparing default makes a hold without
	/// a preceding build stage use the pressure hold time.
	/// </summary>
	private DeviceStatus lastPumpStage = DeviceStatus.Preparing;

	/// <summary>
	/// Filled from status snapshots during a run; AnimateAppend animates the newly appended tail on
	/// every redraw.
	/// </summary>
	private readonly PlotSeries liveSeries = new("Live", Array.Empty<Avalonia.Point>())
	{
		AnimateAppend = true,
		Stroke = IpTesterPalette.Pressure,
		StrokeThickness = 2,
		FillOpacity = 0.35
	};

	/// <summary>
	/// Holds the curve downloaded after a run and stays hidden until LoadStoredCurveAsync fills it.
	/// </summary>
	private readonly PlotSeries storedSeries = new("Stored result", Array.Empty<Avalonia.Point>())
	{
		Stroke = IpTesterPalette.Ok,
		StrokeThickness = 2,
		FillOpacity = 0.3,
		IsVisible = false
	};

	/// <summary>
	/// Backing list for liveSeries, copied into a new array on each append.
	/// </summary>
	private readonly List<Avalonia.Point> livePoints = new();

	public ObservableCollection<PlotReferenceLine> ReferenceLines { get; } = new();

	[ObservableProperty]
	private string plotCaption = "LIVE MEASUREMENT";

	/// <summary>
	/// Debounces saving: every manual edit restarts it, and the settings are written once a full
	/// second passes without another edit.
	/// </summary>
	private readonly DispatcherTimer manualSaveTimer;

	/// <summary>
	/// Set while RestoreManualParameters writes the fields, so those writes are not stored straight
	/// back into the settings.
	/// </summary>
	private bool isRestoringManualParameters;

	/// <summary>
	/// The configuration of the run in progress, null otherwise; while it is set, RefreshPlan
	/// leaves steps and targets alone, and UpdateStageTime takes its hold times from it.
	/// </summary>
	private RunConfiguration? activeRun;

	/// <summary>
	/// Result count read before the start; EvaluateResultAsync consumes it, treating null as zero,
	/// and AbortStart clears it.
	/// </summary>
	private byte? resultCountBeforeRun;

	/// <summary>
	/// True from an accepted start command until FinishRun; snapshots drive the steps, the live
	/// plot and the finish check only while it is set.
	/// </summary>
	private bool runInProgress;

	/// <summary>
	/// True for every run except dehumidify until FinishRun hands off the evaluation; live points
	/// are only appended while it is set.
	/// </summary>
	private bool awaitingResult;

	/// <summary>
	/// Set by the first busy snapshot of a run, so that Ready snapshots reported before the device
	/// starts are not counted toward finishing.
	/// </summary>
	private bool runObservedRunning;

	/// <summary>
	/// Set when the device accepts a stop during a run; FinishRun then clears the checklist and
	/// skips the evaluation.
	/// </summary>
	private bool stopRequested;

	/// <summary>
	/// True while the result of a finished run is being read, which keeps Start disabled until
	/// EvaluateResultAndReleaseStartAsync ends.
	/// </summary>
	private bool evaluatingResult;

	/// <summary>
	/// Ready snapshots in a row since the last busy one during a run.
	/// </summary>
	private int consecutiveIdlePolls;

	/// <summary>
	/// Three Ready snapshots in a row keep waiting, the fourth finishes the run, and any busy
	/// snapshot between them resets the count to zero.
	/// </summary>
	private const int IdlePollsUntilFinished = 4;

	/// <summary>
	/// UTC origin of the live plot's time axis, set by ResetPlot, so the x values of live points
	/// are seconds since Start was pressed.
	/// </summary>
	private DateTime runStartedAt;

	public IpTesterControlViewModel()
	{
		// Both series stay in this list for good; their IsVisible flags decide which curve is
		// drawn.
		PlotSeries = new[] { liveSeries, storedSeries };

		// Assigned to the field directly, so the change handler does not run; ManualMode keeps its
		// Pressure default, which matches this first option.
		selectedManualModeOption = ManualModeOptions[0];

		// The timer has to exist before RestoreManualParameters, because the restore raises
		// changes that reach StoreManualParameters.
		manualSaveTimer = new DispatcherTimer { Interval = ManualSaveDelay };
		manualSaveTimer.Tick += (_, _) =>
		{
			// Stopped first so that one burst of edits leads to a single save.
			manualSaveTimer.Stop();
			SettingsService.Instance.Save();
		};

		RestoreManualParameters();

		UpdateSuggestedResultName();

		// OnStatusChanged posts each snapshot to the UI thread before any state is changed.
		IpTesterService.Instance.StatusChanged += OnStatusChanged;

		// Builds the initial checklist and target lines for the restored selection.
		RefreshPlan();
	}

	public override string Title => "Control";

	public override string IconPath => "/Assets/Gfx/Icon_IPTester_Control.svg";

	public override string Description =>
		"Start a leak test from an IP-Tester preset or with manual parameters, run a dehumidify " +
		"cycle and follow pressure and progress live.";

	/// <summary>The display name of a test mode.</summary>
	public static string FormatMode(TestMode mode) => mode switch
	{
		TestMode.Pressure => "Pressure",
		TestMode.Vacuum => "Vacuum",
		TestMode.PressureAndVacuum => "Pressure + Vacuum",
		TestMode.Dehumidify => "Dehumidify",
		_ => mode.ToString()
	};

	/// <summary>
	/// Radio-button style: setting true selects this mode and setting false is ignored, so
	/// unchecking a button can never leave no mode selected.
	/// </summary>
	public bool IsPresetMode
	{
		get => SelectedMode == IpTesterControlMode.Preset;
		set
		{
			if (value)
			{
				SelectedMode = IpTesterControlMode.Preset;
			}
		}
	}

	public bool IsManualMode
	{
		get => SelectedMode == IpTesterControlMode.Manual;
		set
		{
			if (value)
			{
				SelectedMode = IpTesterControlMode.Manual;
			}
		}
	}

	public bool IsDehumidifyMode
	{
		get => SelectedMode == IpTesterControlMode.Dehumidify;
		set
		{
			if (value)
			{
				SelectedMode = IpTesterControlMode.Dehumidify;
			}
		}
	}

	public string StartButtonText => SelectedMode == IpTesterControlMode.Dehumidify
		? "START DEHUMIDIFY"
		: "START TEST";

	/// <summary>Dehumidify has no result to store.</summary>
	public bool ShowResultName => SelectedMode != IpTesterControlMode.Dehumidify;

	/// <summary>
	/// Why <see cref="ResultName"/> is not usable, <see langword="null"/> when it is. The
	/// text goes to the field, the start button is disabled while it is set.
	/// </summary>
	public string? ResultNameError
	{
		get
		{
			// Checked on the trimmed text, the same text GetResultNameForStart sends to the
			// device.
			var name = ResultName.Trim();
			if (name.Length > ResultNameMaxLength)
			{
				return $"At most {ResultNameMaxLength} characters.";
			}

			// Only printable ASCII from space to tilde passes; tabs, other control characters and
			// anything above code 126, such as umlauts, fail.
			if (name.Any(character => character < ' ' || character > '~'))
			{
				return "Only plain ASCII characters, no umlauts or special letters.";
			}

			return null;
		}
	}

	public bool HasResultNameError => ResultNameError is not null;

	/// <summary>
	/// Recalculates <see cref="SuggestedResultName"/> from the date and the selected
	/// mode or preset, and fills <see cref="ResultName"/> with it while the user did not
	/// enter a name of their own.
	/// </summary>
	private void UpdateSuggestedResultName()
	{
		var date = $"{DateTime.Now:yyyy_MM_dd}";
		// A selected preset gives the date, an underscore and the preset's display name; Manual
		// gives the date followed by "_Manual"; Dehumidify and Preset mode with no selection give
		// the date alone.
		var suggestion = SelectedMode switch
		{
			IpTesterControlMode.Preset when SelectedPreset is not null => $"{date}_{SelectedPreset.DisplayName}",
			IpTesterControlMode.Manual => $"{date}_Manual",
			_ => date
		};

		// Cut to 64 characters with trailing spaces removed, so the suggestion never fails the
		// length check of ResultNameError.
		if (suggestion.Length > ResultNameMaxLength)
		{
			suggestion = suggestion[..ResultNameMaxLength].TrimEnd();
		}

		SuggestedResultName = suggestion;

		// A custom name is kept across changes of mode and preset.
		if (!IsResultNameCustom)
		{
			SetResultNameSilently(suggestion);
		}
	}

	/// <summary>Fills the field without counting it as a user edit.</summary>
	private void SetResultNameSilently(string name)
	{
		isUpdatingResultName = true;
		try
		{
			ResultName = name;
		}
		finally
		{
			isUpdatingResultName = false;
		}
	}

	partial void OnResultNameChanged(string value)
	{
		if (!isUpdatingResultName)
		{
			// Clearing the field or typing exactly the suggestion counts as not custom, so the
			// field goes back to following the suggestion.
			IsResultNameCustom = !string.IsNullOrWhiteSpace(value) && value.Trim() != SuggestedResultName;
		}

		// Start depends on ResultNameError, which is computed from this text.
		StartCommand.NotifyCanExecuteChanged();
	}

	[RelayCommand]
	private void ResetResultName()
	{
		// The flag is cleared first so that UpdateSuggestedResultName overwrites the field.
		IsResultNameCustom = false;
		UpdateSuggestedResultName();
	}

	/// <summary>
	/// The name sent with the start command. An empty field falls back to the
	/// suggestion.
	/// </summary>
	private string GetResultNameForStart()
	{
		// Recomputed so that a name suggested on an earlier day carries the current date.
		if (!IsResultNameCustom)
		{
			UpdateSuggestedResultName();
		}

		var name = ResultName.Trim();
		return name.Length > 0 ? name : SuggestedResultName;
	}

	public bool HasSelectedPreset => SelectedPreset is not null;

	/// <summary>Called by the view models shell after the preset list has been loaded.</summary>
	public void SetPresets(IReadOnlyList<IpTesterStoredPreset> presets)
	{
		// Entries are rebuilt as new objects, so the previous selection is found again by preset
		// name, ignoring case; with no match the first entry is selected, and an empty list leaves
		// the selection null.
		var selectedName = SelectedPreset?.Preset.Name;

		Presets.Clear();
		foreach (var preset in presets)
		{
			Presets.Add(new IpTesterPresetEntry(preset.Id, preset.Preset));
		}

		SelectedPreset = Presets.FirstOrDefault(entry =>
			string.Equals(entry.Preset.Name, selectedName, StringComparison.OrdinalIgnoreCase))
			?? Presets.FirstOrDefault();

		HasNoPresets = Presets.Count == 0;
	}

	[RelayCommand]
	private void ReloadPresets()
	{
		ReloadPresetsRequested?.Invoke(this, EventArgs.Empty);
	}

	[ObservableProperty]
	private IpTesterModeOption selectedManualModeOption = null!;

	partial void OnSelectedManualModeOptionChanged(IpTesterModeOption value)
	{
		// A null value leaves ManualMode unchanged.
		if (value is not null)
		{
			ManualMode = value.Mode;
		}
	}

	/// <summary>Loads the manual parameters saved in the settings, invalid numbers keep their defaults.</summary>
	private void RestoreManualParameters()
	{
		// NaN or an infinite stored value falls back to the current field value, which is still
		// the default at this point.
		static float Restore(float value, float fallback) => float.IsFinite(value) ? value : fallback;

		var stored = SettingsService.Instance.Settings.IpTesterManualParameters;
		if (stored is null)
		{
			return;
		}

		isRestoringManualParameters = true;
		try
		{
			// A stored mode that is not among the manual options, such as Dehumidify, keeps the
			// current option.
			var storedOption = ManualModeOptions.FirstOrDefault(option => option.Mode == stored.Mode);
			if (storedOption is not null)
			{
				SelectedManualModeOption = storedOption;
			}

			PressureTargetMillibar = Restore(stored.PressureTargetMillibar, PressureTargetMillibar);
			PressureMaxLeakageMillibar = Restore(stored.PressureMaxLeakageMillibar, PressureMaxLeakageMillibar);
			PressureHoldTimeSeconds = Restore(stored.PressureHoldTimeSeconds, PressureHoldTimeSeconds);
			PressureTimeoutSeconds = Restore(stored.PressureTimeoutSeconds, PressureTimeoutSeconds);
			VacuumTargetMillibar = Restore(stored.VacuumTargetMillibar, VacuumTargetMillibar);
			VacuumMaxLeakageMillibar = Restore(stored.VacuumMaxLeakageMillibar, VacuumMaxLeakageMillibar);
			VacuumHoldTimeSeconds = Restore(stored.VacuumHoldTimeSeconds, VacuumHoldTimeSeconds);
			VacuumTimeoutSeconds = Restore(stored.VacuumTimeoutSeconds, VacuumTimeoutSeconds);
		}
		finally
		{
			isRestoringManualParameters = false;
		}
	}

	/// <summary>Puts the manual parameters into the settings and saves them after a short delay.</summary>
	private void StoreManualParameters()
	{
		if (isRestoringManualParameters)
		{
			return;
		}

		// Only the settings in memory are replaced here; the save to disk follows from the timer.
		SettingsService.Instance.Settings.IpTesterManualParameters = new IpTesterManualParameters
		{
			Mode = ManualMode,
			PressureTargetMillibar = PressureTargetMillibar,
			PressureMaxLeakageMillibar = PressureMaxLeakageMillibar,
			PressureHoldTimeSeconds = PressureHoldTimeSeconds,
			PressureTimeoutSeconds = PressureTimeoutSeconds,
			VacuumTargetMillibar = VacuumTargetMillibar,
			VacuumMaxLeakageMillibar = VacuumMaxLeakageMillibar,
			VacuumHoldTimeSeconds = VacuumHoldTimeSeconds,
			VacuumTimeoutSeconds = VacuumTimeoutSeconds
		};

		// Stop followed by Start restarts the full delay: three edits 0.4 s apart lead to one save
		// about 1 s after the last edit.
		manualSaveTimer.Stop();
		manualSaveTimer.Start();
	}

	/// <summary>The parameters the currently selected run would use.</summary>
	private RunConfiguration? GetSelectedConfiguration() => SelectedMode switch
	{
		IpTesterControlMode.Preset when SelectedPreset is { } entry =>
			new RunConfiguration(entry.Preset.Mode, entry.Preset.Pressure, entry.Preset.Vacuum),
		IpTesterControlMode.Manual => new RunConfiguration(ManualMode, ManualPressure, ManualVacuum),
		IpTesterControlMode.Dehumidify => new RunConfiguration(TestMode.Dehumidify, PressureParameters.Zero, VacuumParameters.Zero),
		_ => null
	};

	protected override void OnPropertyChanged(PropertyChangedEventArgs e)
	{
		// The base call comes first so the generated notifications still go out; the name then
		// routes the change to the plan refresh, the name suggestion and the manual storage.
		base.OnPropertyChanged(e);

		var name = e.PropertyName;
		// A null name, meaning all properties changed, triggers none of the follow-up work.
		if (name is null)
		{
			return;
		}

		if (PlanProperties.Contains(name))
		{
			RefreshPlan();
		}

		if (name is nameof(SelectedMode) or nameof(SelectedPreset))
		{
			UpdateSuggestedResultName();
			if (name == nameof(SelectedMode))
			{
				// ShowResultName is computed from SelectedMode but has no generated notification,
				// so it is raised here.
				base.OnPropertyChanged(nameof(ShowResultName));
			}
		}

		if (ManualProperties.Contains(name))
		{
			StoreManualParameters();
		}
	}

	/// <summary>Shows the stages and targets of the selected run while no run is active.</summary>
	private void RefreshPlan()
	{
		// Notified even while a run is active, since the selection decides whether there is any
		// configuration to start.
		StartCommand.NotifyCanExecuteChanged();
		// During a run the checklist and target lines belong to that run, so edits to the plan do
		// not replace them.
		if (activeRun is not null)
		{
			return;
		}

		var configuration = GetSelectedConfiguration();
		SetSteps(configuration?.Mode);
		// Target lines are only replaced while the plot is empty, so lines drawn next to an
		// existing curve keep matching it.
		if (livePoints.Count == 0 && storedSeries.Points.Count == 0)
		{
			SetTargets(configuration);
		}
	}

	private void SetSteps(TestMode? mode)
	{
		Steps.Clear();
		activeStepIndex = -1;
		// A null mode, meaning no configuration, leaves the checklist empty.
		if (mode is not { } testMode)
		{
			return;
		}

		foreach (var step in IpTesterStageStep.ForMode(testMode))
		{
			Steps.Add(step);
		}
	}

	private void AdvanceSteps(DeviceStatus status)
	{
		// Repeated snapshots of the same stage change nothing.
		if (activeStepIndex >= 0 && Steps[activeStepIndex].Stage == status)
		{
			return;
		}

		// Searches only forward from the active step, so the checklist never moves back; if a
		// stage appears more than once the next occurrence is taken, and a status not found ahead
		// is ignored.
		for (var index = activeStepIndex + 1; index < Steps.Count; index++)
		{
			if (Steps[index].Stage != status)
			{
				continue;
			}

			activeStepIndex = index;
			// Every step before the found one is marked done, the found one active, and every
			// later one neither.
			for (var other = 0; other < Steps.Count; other++)
			{
				Steps[other].IsDone = other < index;
				Steps[other].IsActive = other == index;
			}

			return;
		}
	}

	private void CompleteSteps()
	{
		// Marks all steps done, including any that were never reached.
		foreach (var step in Steps)
		{
			step.IsActive = false;
			step.IsDone = true;
		}
	}

	/// <summary>Whether a run is in progress.</summary>
	public bool IsTestRunning => DeviceStatus != DeviceStatus.Ready;

	public string StatusText => !HasStatus
		? "No status"
		: DeviceStatus switch
		{
			DeviceStatus.Ready => "Ready",
			DeviceStatus.Preparing => "Building pressure",
			DeviceStatus.Creating => "Building vacuum",
			DeviceStatus.PressureHold => "Stabilizing",
			DeviceStatus.Holding => "Holding",
			DeviceStatus.Dehumidifying => "Dehumidifying",
			_ => DeviceStatus.ToString()
		};

	public IBrush StatusBrush => HasStatus ? IpTesterPalette.ForStatus(DeviceStatus) : IpTesterPalette.Offline;

	public bool HasLastResult => LastResult is not null;

	public string LastResultBadge => LastResult is { } result ? IpTesterResultFormat.Badge(result) : NoValue;

	public string LastResultCaption => LastResult is { } result ? IpTesterResultFormat.Caption(result) : "No result yet";

	public IBrush LastResultBrush => LastResult is { } result ? IpTesterPalette.ForResult(result) : IpTesterPalette.Offline;

	/// <summary>
	/// The live measurement and, once a result has been fetched, the stored one.
	/// </summary>
	public IReadOnlyList<PlotSeries> PlotSeries { get; }

	/// <summary>Target lines for the plot, pressure normalized to mBar.</summary>
	private void SetTargets(RunConfiguration? configuration)
	{
		ReferenceLines.Clear();
		if (configuration is null)
		{
			return;
		}

		// Each target is converted back to millibar for both position and label: 20000 becomes a
		// line at 200 labelled "Target 200 mBar", and the 0.# format shows 12.34 as 12.3.
		if (configuration.Mode is TestMode.Pressure or TestMode.PressureAndVacuum)
		{
			var targetMillibar = configuration.Pressure.TargetValuePa / PascalPerMillibar;
			ReferenceLines.Add(new PlotReferenceLine(
				targetMillibar,
				$"Target {targetMillibar:0.#} mBar", IpTesterPalette.Pressure));
		}

		if (configuration.Mode is TestMode.Vacuum or TestMode.PressureAndVacuum)
		{
			var targetMillibar = configuration.Vacuum.TargetValuePa / PascalPerMillibar;
			ReferenceLines.Add(new PlotReferenceLine(
				targetMillibar,
				$"Target {targetMillibar:0.#} mBar", IpTesterPalette.Vacuum));
		}
	}

	private void OnStatusChanged(object? sender, IpTesterStatusEventArgs e)
	{
		// Only the snapshot is captured here; all state changes happen in the posted delegate on
		// the UI thread, in posting order.
		var snapshot = e.Status;

		Dispatcher.UIThread.Post(() =>
		{
			// A null snapshot means no status is available: the view shows no values and Ready, so
			// the status alone no longer blocks starting.
			if (snapshot is null)
			{
				HasStatus = false;
				DeviceStatus = DeviceStatus.Ready;
				CurrentPressureValue = NoValue;
				StageTimeText = NoValue;
				ShowStageProgress = false;
				return;
			}

			HasStatus = true;
			DeviceStatus = snapshot.Status;
			// One decimal in millibar: a reading of 1234 is shown as "12.3".
			CurrentPressureValue = $"{snapshot.CurrentPressurePa / PascalPerMillibar:0.0}";

			UpdateStageTime(snapshot);

			// Outside a run started here, the display still updates, but no steps, live points or
			// finish check are processed.
			if (!runInProgress)
			{
				return;
			}

			if (snapshot.Status != DeviceStatus.Ready)
			{
				runObservedRunning = true;
				consecutiveIdlePolls = 0;
				AdvanceSteps(snapshot.Status);

				// Dehumidify runs advance the checklist but add no live points.
				if (awaitingResult)
				{
					AppendLivePoint(snapshot);
				}

				return;
			}

			// Ready is briefly reported before the device has actually started the test.
			if (!runObservedRunning)
			{
				return;
			}

			// Any busy snapshot resets this count above, so only Ready snapshots in a row reach
			// the threshold.
			consecutiveIdlePolls++;
			if (consecutiveIdlePolls >= IdlePollsUntilFinished)
			{
				FinishRun();
			}
		});
	}

	private void UpdateStageTime(DeviceStatusSnapshot snapshot)
	{
		var seconds = snapshot.StageExecutionTimeSeconds;
		// Only the build stages are recorded; all other statuses leave the remembered stage
		// unchanged.
		if (snapshot.Status is DeviceStatus.Preparing or DeviceStatus.Creating)
		{
			// Remembered so the hold phase knows whether pressure or vacuum was built.
			lastPumpStage = snapshot.Status;
		}

		if (snapshot.Status == DeviceStatus.Holding && activeRun is not null)
		{
			// After Creating the vacuum hold time applies, otherwise the pressure hold time.
			var holdTarget = lastPumpStage == DeviceStatus.Creating
				? activeRun.Vacuum.HoldTimeSeconds
				: activeRun.Pressure.HoldTimeSeconds;

			// A hold time of zero or less falls through to the plain seconds text, which also
			// avoids dividing by zero.
			if (holdTarget > 0)
			{
				// Twelve seconds into a 30 s hold gives progress 0.4 and the text "12 / 30 s";
				// overrunning the hold stops the bar at 1.
				StageProgress = Math.Clamp(seconds / holdTarget, 0, 1);
				StageTimeText = $"{seconds:0} / {holdTarget:0} s";
				ShowStageProgress = true;
				return;
			}
		}

		ShowStageProgress = false;
		// Outside the hold phase only the elapsed stage time is shown, and nothing at all while
		// Ready.
		StageTimeText = snapshot.Status == DeviceStatus.Ready ? NoValue : $"{seconds:0} s";
	}

	/// <summary>The device is idle again after a run, evaluate it.</summary>
	private void FinishRun()
	{
		// Computed before the flags are cleared: Start stays disabled only when a result is about
		// to be evaluated.
		evaluatingResult = awaitingResult && !stopRequested;
		runInProgress = false;
		runObservedRunning = false;
		activeRun = null;

		liveSeries.ShowEndMarker = false;

		// A stopped run clears the checklist, while a finished one shows every step as done.
		if (stopRequested)
		{
			SetSteps(null);
		}
		else
		{
			CompleteSteps();
		}
		StartCommand.NotifyCanExecuteChanged();

		// Dehumidify runs and stopped runs end here without reading any result.
		if (!awaitingResult || stopRequested)
		{
			StatusMessage = stopRequested
				? "Stopped."
				: "Dehumidify cycle finished.";
			return;
		}

		// Cleared before the evaluation starts, so later snapshots add no more live points.
		awaitingResult = false;
		LogService.Instance.Info(LogSource, "The run finished; evaluating the stored result.");
		// Not awaited, since this runs inside the dispatcher callback; the finally block of
		// EvaluateResultAndReleaseStartAsync re-enables Start however the evaluation ends.
		_ = EvaluateResultAndReleaseStartAsync();
	}

	/// <summary>Evaluates the result and allows starting again afterwards.</summary>
	private async Task EvaluateResultAndReleaseStartAsync()
	{
		try
		{
			// ConfigureAwait(true) keeps the continuation on the UI thread, where the bound
			// properties are set.
			await EvaluateResultAsync().ConfigureAwait(true);
		}
		finally
		{
			evaluatingResult = false;
			StartCommand.NotifyCanExecuteChanged();
		}
	}

	private void AppendLivePoint(DeviceStatusSnapshot snapshot)
	{
		// Seconds since ResetPlot, paired with the pressure in millibar.
		var t = (DateTime.UtcNow - runStartedAt).TotalSeconds;
		livePoints.Add(new Avalonia.Point(t, snapshot.CurrentPressurePa / PascalPerMillibar));

		// Reassigned so the plot redraws, the series animates its appended tail.
		liveSeries.Points = livePoints.ToArray();
	}

	private void ResetPlot()
	{
		// Called at every start; it also moves the origin of the time axis to now.
		livePoints.Clear();
		liveSeries.Points = Array.Empty<Avalonia.Point>();
		liveSeries.IsVisible = true;
		liveSeries.ShowEndMarker = true;

		storedSeries.Points = Array.Empty<Avalonia.Point>();
		storedSeries.IsVisible = false;

		PlotCaption = "LIVE MEASUREMENT";
		runStartedAt = DateTime.UtcNow;
	}

	private async Task EvaluateResultAsync()
	{
		// Read and cleared at once, so every run compares against its own count.
		var before = resultCountBeforeRun ?? 0;
		resultCountBeforeRun = null;

		StatusMessage = "Waiting for the result to be stored...";

		// Waits one second before the first count read, then WaitForNewResultAsync polls.
		await Task.Delay(ResultWriteDelay).ConfigureAwait(true);

		var count = await WaitForNewResultAsync(before).ConfigureAwait(true);
		// A count that did not rise within the wait means the device stored nothing for this run.
		if (count <= before)
		{
			LastResult = null;
			LastResultName = string.Empty;
			StatusMessage = "The test finished without storing a result.";
			LogService.Instance.Warning(LogSource,
				$"No new result was stored within {ResultWaitTimeout.TotalSeconds:0} s " +
				$"(count {before} before, {count} after the run).");
			Notify("Test Result", "The IP Tester stored no result for this run.", IpTesterNotificationKind.Error);
			return;
		}

		// The newest result is the one with the highest sequential id (count - 1).
		var newestId = (byte)(count - 1);

		var info = await IpTesterService.Instance.ExecuteAsync(
			(device, token) => WrapAsync(device.GetResultInfoAsync(newestId, token))).ConfigureAwait(true);

		if (info is not null)
		{
			// Reads as the badge followed by the lowercased caption in parentheses.
			var resultLabel = $"{IpTesterResultFormat.Badge(info.Result)} ({IpTesterResultFormat.Caption(info.Result).ToLowerInvariant()})";

			LastResult = info.Result;
			LastResultName = info.Name;
			StatusMessage = string.Empty;
			LogService.Instance.Info(LogSource,
				$"New result '{info.Name}' with outcome {info.Result}.");
			Notify("Test Result", $"{info.Name}{Environment.NewLine}Result: {resultLabel}",
				info.Result == TestResult.Ok ? IpTesterNotificationKind.Success : IpTesterNotificationKind.Error);

			// Loaded after the notification, so the result is already shown even if the download
			// is cancelled or fails.
			await LoadStoredCurveAsync(newestId, info).ConfigureAwait(true);
		}
		else
		{
			LastResult = null;
			LastResultName = string.Empty;
			StatusMessage = "The stored result could not be read.";
			Notify("Test Result", "The stored result could not be read from the IP-Tester.", IpTesterNotificationKind.Error);
		}
	}

	/// <summary>
	/// Downloads the measuring series of a stored result and draws it in place of the live
	/// measurement, reporting the download in a progress dialog the user can cancel.
	/// </summary>
	private async Task LoadStoredCurveAsync(byte resultId, TestResultInfo info)
	{
		// A result without samples opens no progress dialog and keeps the live curve.
		if (info.TotalSampleCount == 0)
		{
			return;
		}

		var request = new IpTesterProgressRequest("Loading measurement...");
		ProgressRequested?.Invoke(this, request);

		var progress = request.Progress;
		var cancellationToken = request.CancellationToken;
		try
		{
			var samples = await LanteTra.Services.IpTesterService.Instance.DownloadResultSamplesAsync(
				resultId, info.TotalSampleCount, progress, cancellationToken).ConfigureAwait(true);

			// An empty download leaves the live curve visible.
			if (samples.Count == 0)
			{
				return;
			}

			// The stored curve takes the result's name and a color by outcome, then replaces the
			// live curve in the plot.
			storedSeries.Name = info.Name;
			storedSeries.Stroke = IpTesterPalette.ForResult(info.Result);
			storedSeries.Points = samples
				.Select(sample => new Avalonia.Point(sample.TimeSeconds, sample.PressurePa / PascalPerMillibar))
				.ToArray();
			storedSeries.IsVisible = true;

			liveSeries.IsVisible = false;
			PlotCaption = "STORED MEASUREMENT";

			LogService.Instance.Info(LogSource,
				$"Displaying the stored curve of result {resultId} with {samples.Count} samples.");
		}
		catch (OperationCanceledException)
		{
			// Cancelling only logs; the result already shown remains.
			LogService.Instance.Info(LogSource, $"The download of result {resultId} was cancelled.");
		}
		catch (Exception exception)
		{
			LogService.Instance.Error(LogSource, $"The stored curve of result {resultId} could not be read.", exception);
			Notify("Test Result", "The stored measurement could not be read from the IP-Tester.", IpTesterNotificationKind.Error);
		}
		finally
		{
			// Completed on every path, including the early return for an empty download.
			request.Complete();
		}
	}

	private Task<byte> ReadResultCountAsync()
		=> IpTesterService.Instance.ExecuteAsync((device, token) => device.GetResultCountAsync(token), (byte)0);

	/// <summary>
	/// The new test may not be stored yet, so the count is polled briefly until it
	/// went up.
	/// </summary>
	private async Task<byte> WaitForNewResultAsync(byte before)
	{
		// The deadline starts at the first read, so together with ResultWriteDelay the wait lasts
		// about 11 s plus read time, polling every 500 ms.
		var deadline = DateTime.UtcNow + ResultWaitTimeout;
		var count = await ReadResultCountAsync().ConfigureAwait(true);

		// With before at 5, reads of 5, 5 and 6 return 6 after two pauses; if the deadline passes
		// first, the last count read is returned.
		while (count <= before && DateTime.UtcNow < deadline)
		{
			await Task.Delay(ResultPollInterval).ConfigureAwait(true);
			count = await ReadResultCountAsync().ConfigureAwait(true);
		}

		return count;
	}

	private static async Task<T?> WrapAsync<T>(Task<T?> task) where T : class
	{
		return await task.ConfigureAwait(false);
	}

	private void Notify(string title, string message, IpTesterNotificationKind kind)
	{
		NotificationRequested?.Invoke(this, new IpTesterNotification(title, message, kind));
	}

	/// <summary>
	/// Start requires a Ready device, no run already seen busy, no evaluation in progress, a
	/// configuration for the current selection, and a valid name except in dehumidify. A run
	/// accepted but not yet seen busy does not disable Start.
	/// </summary>
	private bool CanStart()
	{
		return !IsTestRunning && !(runInProgress && runObservedRunning) && !evaluatingResult
			&& GetSelectedConfiguration() is not null && (!ShowResultName || !HasResultNameError);
	}

	[RelayCommand(CanExecute = nameof(CanStart))]
	private async Task StartAsync()
	{
		var configuration = GetSelectedConfiguration();
		if (configuration is null)
		{
			return;
		}

		// The previous result and plot are cleared before anything is sent, so a rejected start
		// still leaves an empty plot with the new plan.
		StatusMessage = string.Empty;
		LastResult = null;
		LastResultName = string.Empty;
		ResetPlot();
		SetSteps(configuration.Mode);
		SetTargets(configuration);
		// Only pure vacuum runs draw the live curve in the vacuum color.
		liveSeries.Stroke = configuration.Mode == TestMode.Vacuum
			? IpTesterPalette.Vacuum
			: IpTesterPalette.Pressure;

		// The number of stored results before the run, a new result raises it.
		var countBeforeRun = await ReadResultCountAsync().ConfigureAwait(true);
		// Kept for EvaluateResultAsync; AbortStart clears it again if the start fails.
		resultCountBeforeRun = countBeforeRun;
		// Both flags are cleared so snapshots arriving while commands are sent drive nothing;
		// SendStartAsync sets them once the device accepts.
		awaitingResult = false;
		runInProgress = false;

		switch (SelectedMode)
		{
			case IpTesterControlMode.Preset:
				await StartPresetAsync(configuration).ConfigureAwait(true);
				break;
			case IpTesterControlMode.Manual:
				await StartManualAsync(configuration).ConfigureAwait(true);
				break;
			case IpTesterControlMode.Dehumidify:
				await SendStartAsync(configuration, null).ConfigureAwait(true);
				break;
		}
	}

	[RelayCommand]
	private async Task StopAsync()
	{
		var status = await IpTesterService.Instance.ExecuteAsync(
			(device, token) => device.StopTestAsync(token),
			ReceiveStatus.Nok).ConfigureAwait(true);

		if (status == ReceiveStatus.Ok)
		{
			// Takes the value of runInProgress, so a stop while no run is tracked leaves the flag
			// false.
			stopRequested = runInProgress;
			StatusMessage = "Test stopped.";
		}
		else
		{
			StatusMessage = "The IP-Tester rejected the stop command.";
		}
	}

	private async Task StartPresetAsync(RunConfiguration configuration)
	{
		var entry = SelectedPreset;
		if (entry is null)
		{
			AbortStart("No preset selected.");
			return;
		}

		// The preset is applied by its device id, and the start request is only sent once the
		// device accepts it.
		var applyStatus = await IpTesterService.Instance.ExecuteAsync(
			(device, token) => device.ApplyPresetAsync(entry.Id, token),
			ReceiveStatus.Nok).ConfigureAwait(true);

		if (applyStatus != ReceiveStatus.Ok)
		{
			AbortStart("The IP-Tester rejected the selected preset.");
			return;
		}

		await SendStartAsync(configuration, GetResultNameForStart()).ConfigureAwait(true);
	}

	private async Task StartManualAsync(RunConfiguration configuration)
	{
		// Pressure parameters go first; the first rejected step aborts without sending the vacuum
		// parameters or the start request.
		if (configuration.Mode is TestMode.Pressure or TestMode.PressureAndVacuum)
		{
			var pressure = configuration.Pressure;
			var status = await IpTesterService.Instance.ExecuteAsync(
				(device, token) => device.SetPressureParametersAsync(pressure, token),
				ReceiveStatus.Nok).ConfigureAwait(true);

			if (status != ReceiveStatus.Ok)
			{
				AbortStart("The IP-Tester rejected the pressure parameters.");
				return;
			}
		}

		if (configuration.Mode is TestMode.Vacuum or TestMode.PressureAndVacuum)
		{
			var vacuum = configuration.Vacuum;
			var status = await IpTesterService.Instance.ExecuteAsync(
				(device, token) => device.SetVacuumParametersAsync(vacuum, token),
				ReceiveStatus.Nok).ConfigureAwait(true);

			if (status != ReceiveStatus.Ok)
			{
				AbortStart("The IP-Tester rejected the vacuum parameters.");
				return;
			}
		}

		await SendStartAsync(configuration, GetResultNameForStart()).ConfigureAwait(true);
	}

	private async Task SendStartAsync(RunConfiguration configuration, string? fileName)
	{
		var mode = configuration.Mode;
		// Dehumidify runs pass a null file name.
		var status = await IpTesterService.Instance.ExecuteAsync(
			(device, token) => device.StartTestAsync(mode, fileName, token),
			ReceiveStatus.Nok).ConfigureAwait(true);

		if (status != ReceiveStatus.Ok)
		{
			AbortStart("The IP-Tester rejected the start command.");
			return;
		}

		StatusMessage = string.Empty;
		LogService.Instance.Info(LogSource, $"Started {mode} (file '{fileName ?? "-"}').");

		// Run state is set only after the device accepts the start, so a rejected start never
		// counts as a run.
		activeRun = configuration;
		runInProgress = true;
		stopRequested = false;
		runObservedRunning = false;
		consecutiveIdlePolls = 0;

		// Dehumidify has no result to store.
		awaitingResult = mode != TestMode.Dehumidify;
	}

	/// <summary>
	/// With activeRun null again, RefreshPlan redraws the checklist and the target lines for the
	/// current selection on the plot ResetPlot already emptied.
	/// </summary>
	private void AbortStart(string message)
	{
		resultCountBeforeRun = null;
		activeRun = null;
		runInProgress = false;
		liveSeries.ShowEndMarker = false;
		StatusMessage = message;
		RefreshPlan();
	}

	/// <summary>
	/// Quiet period after the last manual edit before the settings are saved.
	/// </summary>
	private static readonly TimeSpan ManualSaveDelay = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Pause after a run finishes before the result count is first read.
	/// </summary>
	private static readonly TimeSpan ResultWriteDelay = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Pause between result count reads while waiting for a new result.
	/// </summary>
	private static readonly TimeSpan ResultPollInterval = TimeSpan.FromMilliseconds(500);

	/// <summary>
	/// Upper bound for WaitForNewResultAsync, also quoted in the warning logged when no result
	/// appears.
	/// </summary>
	private static readonly TimeSpan ResultWaitTimeout = TimeSpan.FromSeconds(10);

	/// <summary>
	/// The parameters a run uses, captured when it starts so later changes to the plan
	/// cannot alter a test that is already in progress.
	/// </summary>
	private sealed record RunConfiguration(TestMode Mode, PressureParameters Pressure, VacuumParameters Vacuum);
}
