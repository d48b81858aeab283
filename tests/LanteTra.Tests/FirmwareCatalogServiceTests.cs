using CalraNo.telrebex.RDM;
using LanteTra.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LanteTra.Tests;

/// <summary>Runs the portal stand-in (stubs/Portal) on a free loopback port and points the app at it.</summary>
public sealed class PortalFixture : IDisposable
{
    public WebApplication App { get; } = Portal.PortalServer.Build(["--urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public PortalFixture()
    {
        App.Start();
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", App.Urls.First());
    }

    public void Dispose() => App.DisposeAsync().AsTask().Wait();
}

/// <summary>On the app's UI thread, as the pages ask: the catalogue's one request is shared with theirs.</summary>
public class FirmwareCatalogServiceTests : IClassFixture<PortalFixture>
{
    // The stand-in catalogue has article ZW300G2 (manufacturer 08A4, model 0134) with V1.4.3 and
    // update priority 2.
    [Theory]
    [InlineData(0x08A4, 0x0134_0005u, 0x010403u, FirmwareUpdateState.UpToDate)]
    [InlineData(0x08A4, 0x0134_0005u, 0x010402u, FirmwareUpdateState.Critical)]
    [InlineData(0x08A4, 0x0133_0005u, 0x010402u, FirmwareUpdateState.None)]
    [InlineData(0x08A4, 0x0134_0005u, 0u, FirmwareUpdateState.None)]
    public Task EvaluateStateAsync_compares_the_installed_version_with_the_catalogue(int manufacturer, uint deviceId, uint installed, FirmwareUpdateState expected) => AppSession.RunAsync(async () =>
    {
        Assert.Equal(expected, await FirmwareCatalogService.Instance.EvaluateStateAsync(new RdmUid((ushort)manufacturer, deviceId), installed));
    });

    [Fact]
    public Task The_offered_firmware_downloads_and_carries_its_version() => AppSession.RunAsync(async () =>
    {
        Assert.True(FirmwareCatalogService.TryParseProductUid("08A4:0134", out RdmUid product));
        var firmware = Assert.Single(await FirmwareCatalogService.Instance.GetFirmwaresAsync(product, false, CancellationToken.None));
        // The update dialog's view model shows the progress it is handed on a bar that runs to 100.
        LastProgress progress = new();
        var image = LanteTra.Models.Firmware.FirmwareInfoExtensions.ToImage(firmware, await FirmwareCatalogService.Instance.RetrieveFirmwareAsync(firmware, progress));

        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "firmware", "ZW300G2", "ZW300G2_V1.4.3.bin")), image.Data);
        Assert.Equal(("V1.4.3", 0x010403u, 100.0), (image.Name, image.VersionId, progress.Value));
    });

    private sealed class LastProgress : IProgress<double>
    {
        public double Value { get; private set; }

        public void Report(double value) => Value = value;
    }
}
