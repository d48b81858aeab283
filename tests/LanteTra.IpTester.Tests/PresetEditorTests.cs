using CalraNo.solmelor.Models;
using LanteTra.Services;
using LanteTra.ViewModels;
using Xunit;

namespace LanteTra.IpTester.Tests;

[Collection(IpTesterPageCollection.Name)]
public sealed class PresetEditorTests(IpTesterPageFixture fixture)
{
    /// <summary>
    /// A custom preset with a pressure and a vacuum stage keeps both through saving and editing
    /// again: the editor offers every mode a library preset can have.
    /// </summary>
    [Fact]
    public Task PressureAndVacuumPresetKeepsBothStagesWhenEdited() => fixture.OnUiThread(() =>
    {
        Environment.SetEnvironmentVariable("LANTETRA_DATA_DIR", Directory.CreateTempSubdirectory("lantetra-iptester-").FullName);
        var service = IpTesterPresetService.Instance;
        var editor = new IpTesterPresetEditorViewModel(new IpTesterPresetWorkspace());

        editor.StartNew();
        editor.EditName = "Housing test";
        editor.EditMode = editor.ModeOptions.Single(option => option.Mode == TestMode.PressureAndVacuum);
        editor.PressureTarget = "150"; editor.PressureLeakage = "3"; editor.PressureHold = "8"; editor.PressureTimeout = "45";
        editor.VacuumTarget = "150"; editor.VacuumLeakage = "3"; editor.VacuumHold = "8"; editor.VacuumTimeout = "45";
        editor.SaveCommand.Execute(null);

        editor.Record = new IpTesterPresetRecord("Housing test", null, service.FindCustom("Housing test"), null);
        editor.EditCommand.Execute(null);
        editor.VacuumHold = "10";
        editor.SaveCommand.Execute(null);

        var saved = service.FindCustom("Housing test")!.ToPreset();
        Assert.Equal(TestMode.PressureAndVacuum, saved.Mode);
        Assert.Equal(-15000f, saved.Vacuum.TargetValuePa);
        Assert.Equal(10f, saved.Vacuum.HoldTimeSeconds);
    });

    /// <summary>
    /// Saving over a custom preset fails when its file cannot be written (a folder is in its
    /// place): the stored preset is kept instead of being removed.
    /// </summary>
    [Fact]
    public Task FailedOverwriteKeepsTheStoredPreset() => fixture.OnUiThread(() =>
    {
        var service = IpTesterPresetService.Instance;
        var editor = new IpTesterPresetEditorViewModel(new IpTesterPresetWorkspace());

        editor.StartNew();
        editor.EditName = "Blocked file";
        editor.EditMode = editor.ModeOptions.Single(option => option.Mode == TestMode.Pressure);
        editor.PressureTarget = "150"; editor.PressureLeakage = "3"; editor.PressureHold = "8"; editor.PressureTimeout = "45";
        editor.SaveCommand.Execute(null);
        var file = Path.Combine(IpTesterPresetService.UserPresetFolder, "Blocked file.json");
        File.Delete(file);
        Directory.CreateDirectory(file);

        editor.Record = new IpTesterPresetRecord("Blocked file", null, service.FindCustom("Blocked file"), null);
        editor.EditCommand.Execute(null);
        editor.PressureHold = "10";
        editor.SaveCommand.Execute(null);

        Assert.True(editor.IsEditing);
        var kept = service.FindCustom("Blocked file");
        Assert.NotNull(kept);
        Assert.Equal(8f, kept.ToPreset().Pressure.HoldTimeSeconds);
    });
}
