using LanteTra.Models.AutoUpdate;
using LanteTra.Services;
using Xunit;

namespace LanteTra.Tests;

public class SettingsServiceTests
{
    /// <summary>A second service instance reads the file the way the next program start does.</summary>
    private static SettingsService LoadAgain() => (SettingsService)Activator.CreateInstance(typeof(SettingsService), nonPublic: true)!;

    [Fact]
    public void Save_writes_the_settings_file_that_the_next_start_reads()
    {
        AppSettings settings = SettingsService.Instance.Settings;
        settings.NetworkInterfaceName = "veth-lantetra";
        settings.NetworkInterfaceSelectionMade = true;
        settings.KeepAliveIntervalMs = 1000;
        settings.WindowWidth = 1280.5;
        settings.AutoUpdateJobs.Add(new AutoUpdateJob { DeviceKey = "ZEN-W300-G2", FirmwareVersionId = 0x010500, TemplateId = "t1" });
        SettingsService.Instance.Save();

        AppSettings reloaded = LoadAgain().Settings;
        Assert.Equal(("veth-lantetra", true, 1000, 1280.5), (reloaded.NetworkInterfaceName, reloaded.NetworkInterfaceSelectionMade, reloaded.KeepAliveIntervalMs, reloaded.WindowWidth));
        AutoUpdateJob job = Assert.Single(reloaded.AutoUpdateJobs);
        Assert.Equal(("ZEN-W300-G2", 0x010500u, "t1"), (job.DeviceKey, job.FirmwareVersionId, job.TemplateId));

        // Reset drops the interface choice but keeps the update jobs and the EULA acceptance.
        settings.EulaAccepted = true;
        SettingsService.Instance.ResetToDefaults();
        reloaded = LoadAgain().Settings;
        Assert.Equal((null, false, 600, true), (reloaded.NetworkInterfaceName, reloaded.NetworkInterfaceSelectionMade, reloaded.KeepAliveIntervalMs, reloaded.EulaAccepted));
        Assert.Single(reloaded.AutoUpdateJobs);

        // An unreadable file starts with the defaults instead of failing the start.
        File.WriteAllText(Path.Combine(SettingsService.Instance.LocalStorageFolder, "settings.json"), "{ not json");
        Assert.False(LoadAgain().Settings.EulaAccepted);
        SettingsService.Instance.Save();
    }
}
