using Avalonia.Controls;
using Avalonia.VisualTree;
using DialogHostAvalonia;
using LanteTra.Dialogs;
using LanteTra.Models.AutoUpdate;
using LanteTra.Models.DeviceConfiguration;
using LanteTra.Models.Firmware;
using LanteTra.Services;
using LanteTra.ViewModels;
using Telrebex.Tests;
using Xunit;

namespace LanteTra.Tests;

/// <summary>
/// The Devices page's firmware updates against the stand-in node (stubs/ArtNetNode), whose
/// fixtures start at V1.4.2 and report the next version after an upload. Each test updates its own
/// fixture, so they do not depend on each other's order.
/// </summary>
public sealed class FirmwareUpdateJobTests(StandInNodeFixture node) : IClassFixture<StandInNodeFixture>, IClassFixture<PortalFixture>
{
    [Fact]
    public Task Enabled_auto_update_job_updates_the_discovered_fixture() => RunOnDevicesPageAsync(async page =>
    {
        // The job as the Auto Update dialog makes it for a local file whose version is entered.
        ProductInfo product = Assert.Single(ProductInfoService.Instance.Products, p => p.ArticleNumber == "ZW600G2");
        var job = new AutoUpdateJob { DeviceKey = AutoUpdateService.GetDeviceKey(product), DeviceName = product.DisplayName, RdmUidPattern = product.RdmUid };
        Assert.True(FirmwareVersion.TryParseLabel("V1.4.3", out uint version));
        await AutoUpdateService.Instance.StoreLocalFirmwareAsync(job, new FirmwareImage(new byte[3000], "ZW600G2.bin", version));
        (job.FirmwareVersionId, job.FirmwareLabel) = (version, FirmwareVersion.Format(version));
        AutoUpdateService.Instance.Add(job);
        try
        {
            page.AutoUpdateEnabled = true;
            RdmDeviceItemViewModel w600 = await DeviceAsync(page, "Zenit W600 G2");
            await AppSession.UntilAsync(() => w600.UpdateStatus == "Completed" && w600.SoftwareVersion == "V1.4.3", $"The auto update did not complete: {w600.UpdateStatus}, {w600.SoftwareVersion}.", 30);
        }
        finally
        {
            page.AutoUpdateEnabled = false;
            AutoUpdateService.Instance.Remove(job);
        }
    });

    [Fact]
    public Task Properties_panel_update_installs_the_catalogue_firmware() => RunOnDevicesPageAsync(async page =>
    {
        RdmDeviceItemViewModel w300 = await DeviceAsync(page, "Zenit W300 G2");
        // The catalogue as this class's portal serves it: another portal stand-in may have filled the hour's cache.
        await FirmwareCatalogService.Instance.GetArticleAsync(w300.Uid, force: true);
        page.SelectDevice(w300, extend: false);
        // The update dialog shows over the window, offering the catalogue's newest firmware first.
        var window = new Window { Content = new DialogHost() };
        window.Show();
        Task update = page.SelectedProperties.UpdateFirmwareCommand.ExecuteAsync(null);
        UpdateFirmwareDialogViewModel? dialog = null;
        await AppSession.UntilAsync(() => (dialog = window.GetVisualDescendants().OfType<UpdateFirmwareDialog>().SingleOrDefault()?.DataContext as UpdateFirmwareDialogViewModel) is { IsBusy: false, SelectedFirmware: not null },
            "The update dialog offered no catalogue firmware.");
        Assert.Equal("V1.4.3", dialog!.SelectedFirmware!.BelritoFirmwareRDMSoftwareVersionLabel);

        await dialog.UpdateCommand.ExecuteAsync(null);
        await update.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(("Completed", "V1.4.3"), (w300.UpdateStatus, w300.SoftwareVersion));
        window.Close();
    });

    /// <summary>
    /// Opens the Devices page on the node's interface, as chosen in the network settings, and
    /// closes it and stops the discovery afterwards.
    /// </summary>
    private async Task RunOnDevicesPageAsync(Func<DevicesViewModel, Task> body)
    {
        // ArtNetService binds its own runtime to the node's interface, in place of the fixture's.
        await node.Runtime.DisposeAsync();
        await AppSession.RunAsync(async () =>
        {
            await ArtNetService.Instance.SelectInterfaceAsync(ArtNetService.GetAvailableInterfaces().Single(i => i.Name == "lt-artnet"));
            var page = new DevicesViewModel();
            page.OnNavigatedTo();
            try
            {
                await body(page);
            }
            finally
            {
                page.OnNavigatedFrom();
                await ArtNetService.Instance.StopAsync();
            }
        });
    }

    /// <summary>Waits until the page lists the fixture with its version read.</summary>
    private static async Task<RdmDeviceItemViewModel> DeviceAsync(DevicesViewModel page, string name)
    {
        await AppSession.UntilAsync(() => page.Devices.Any(d => d.DisplayName == name && d.IsSoftwareVersionKnown), $"{name} was not discovered.");
        return page.Devices.Single(d => d.DisplayName == name);
    }
}
