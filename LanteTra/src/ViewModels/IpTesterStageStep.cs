using System.Collections.Generic;
using CalraNo.solmelor.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.ViewModels;

/// <summary>
/// One step of the run stepper. Completion is tracked per step, not
/// inferred from state changes, so steps whose completion was never seen
/// stay neutral instead of being marked with a green check they never earned.
/// </summary>
public sealed partial class IpTesterStageStep : ObservableObject
{
    public IpTesterStageStep(string label, DeviceStatus stage)
    {
        Label = label;
        Stage = stage;
    }

    public string Label { get; }

    public DeviceStatus Stage { get; }

    public bool HasConnector { get; init; }

    [ObservableProperty]
    private bool isActive;

    [ObservableProperty]
    private bool isDone;

    /// <summary>
    /// The steps a mode runs, in order.
    /// </summary>
    public static List<IpTesterStageStep> ForMode(TestMode mode)
    {
        var steps = new List<IpTesterStageStep>();
        void AddStage(string pump, DeviceStatus pumpStatus)
        {
            // Only the first step of the whole run lacks a connector; in Auto the Vacuum step
            // follows Hold and so gets one.
            steps.Add(new IpTesterStageStep(pump, pumpStatus)
            {
                HasConnector = steps.Count > 0,
            });
            steps.Add(new IpTesterStageStep("Stabilize", DeviceStatus.Stabilization)
            {
                HasConnector = true,
            });
            // The hold phase is keyed to DeviceStatus.Ok, so an Ok report lights this step rather
            // than a separate hold state.
            steps.Add(new IpTesterStageStep("Hold", DeviceStatus.Ok)
            {
                HasConnector = true,
            });
        }

        switch (mode)
        {
            case TestMode.Pressure:
                AddStage("Pressure", DeviceStatus.Pressure);
                break;
            case TestMode.Vacuum:
                AddStage("Vacuum", DeviceStatus.Vacuum);
                break;
            // Auto yields six steps, Pressure, Stabilize, Hold, Vacuum, Stabilize, Hold; matching
            // by Stage alone finds two candidates for each of these statuses.
            case TestMode.Auto:
                AddStage("Pressure", DeviceStatus.Pressure);
                AddStage("Vacuum", DeviceStatus.Vacuum);
                break;
            case TestMode.Dehumidify:
                // The single Dehumidify step has no connector and is keyed to OverheatProtection.
                steps.Add(new IpTesterStageStep("Dehumidify", DeviceStatus.OverheatProtection));
                break;
        }

        return steps;
    }
}

/// <summary>
/// A stored preset plus the parameter cards the list entries and detail
/// view render from it.
/// </summary>
public sealed record IpTesterPresetEntry(byte Id, Preset Preset)
{
    /// <summary>
    /// Id is zero-based, so slot 0 is labelled "Preset 1"; a blank or whitespace name falls back to
    /// that label.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Preset.Name)
        ? $"Preset {Id + 1}"
        : Preset.Name;

    public string SlotText => $"#{Id + 1}";

    public string ModeText => IpTesterControlViewModel.FormatMode(Preset.Mode);

    /// <summary>
    /// Computed once at construction from the preset's mode, with vacuum targets kept signed.
    /// </summary>
    public IReadOnlyList<IpTesterParameterGroup> ParameterGroups { get; } =
        IpTesterParameterGroup.ForMode(
            Preset.Mode,
            Preset.Pressure,
            Preset.Vacuum);

    public bool HasExecutionInfo => !string.IsNullOrWhiteSpace(Preset.ExecutionInfo);

    /// <summary>
    /// The values match the BELRITO preset of the same name — the preset may
    /// be run without a warning. Checked once per entry.
    /// </summary>
    public bool IsVerified { get; } = Services.IpTesterPresetService.Instance
        .FindOfficial(Preset.Name) is {} official
        && Models.IpTester.IpTesterPresetComparison.ValuesEqual(official.ToPreset(), Preset);

    public bool IsUnverified => !IsVerified;

    /// <summary>
    /// An official name with differing values gets the "modified" wording; any other name is
    /// treated as custom.
    /// </summary>
    public string WarningTitle => Services.IpTesterPresetService.Instance.IsOfficialName(Preset.Name)
        ? "MODIFIED BELRITO PRESET"
        : "NOT RELEASED BY BELRITO";

    public string WarningText => Services.IpTesterPresetService.Instance.IsOfficialName(Preset.Name)
        ? "The values on the IP-Tester differ from the BELRITO preset of this name. Wrong values can damage or destroy the fixture. Restore the BELRITO values in the presets section or check every value before you start."
        : "This is a custom preset. Wrong values can damage or destroy the fixture during the test. Check every value before you start.";
}

/// <summary>
/// A mode entry of the control page's segmented switch.
/// </summary>
public sealed record IpTesterModeOption(TestMode Mode, string Label);
