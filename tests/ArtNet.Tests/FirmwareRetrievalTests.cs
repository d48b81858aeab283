/*
 * Starts a local portal web app on a loopback port the OS picks and points the firmware service at
 * it through an environment variable. It then checks that a fixture's article lookup and the
 * download of that article's only firmware both succeed and leave files in a temporary cache
 * directory. xUnit builds a new instance for each test, so the constructor starts the portal and
 * registers the web service each time. Dispose clears the variable, stops the portal and deletes
 * the cache.
 */
using CalraNo.evvera;
using Core;
using Core.Services;
using Microsoft.Extensions.Hosting;
using DeviceModel.Model;
using DeviceModel.Services;
using RDM;
using Xunit;

namespace ArtNet.Tests;

/// <summary>The firmware catalogue and download through IAHWebServices, served by the portal stand-in (stubs/Portal) on loopback.</summary>
public class FirmwareRetrievalTests : IDisposable
{
    static FirmwareRetrievalTests() => Modules.Register();

    private static readonly string FirmwareFile = Path.Combine(AppContext.BaseDirectory, "data", "firmware", "ZW300G2", "ZW300G2_V1.4.3.bin");
    /// <summary>
    /// Port 0 lets the OS choose a free port; the address it actually bound is read from
    /// portal.Urls after Start.
    /// </summary>
    private readonly Microsoft.AspNetCore.Builder.WebApplication portal = Portal.PortalServer.Build(["--urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    private readonly string cacheDir = Directory.CreateTempSubdirectory("firmware-cache").FullName;

    public FirmwareRetrievalTests()
    {
        portal.Start();
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", portal.Urls.First());
        CService.Register<IAHWebServices>(new AHWebServicesWindows());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", null);
        portal.DisposeAsync().AsTask().Wait();
        Directory.Delete(cacheDir, true);
    }

    [Fact]
    public async Task Article_of_a_fixture_and_its_firmware_come_from_the_portal_and_are_cached()
    {
        var service = new FirmwareRetrievalService(cacheDir);
        Device fixture = CObject.Create<Device>();
        fixture.RdmUid = new RdmUid { ManufacturerId = 0x08A4, DeviceTypeId = 0x0134, InstanceId = 7 };

        ArticleInfo article = await service.GetArticle(fixture);
        Assert.Equal("ZW300G2", article!.ArticleNumber);

        byte[] firmware = await service.RetrieveFirmware(article.Firmwares.Single());
        Assert.Equal(File.ReadAllBytes(FirmwareFile), firmware);
        // The cached copy is filed under the manufacturer and device type IDs as hex, 08A4 and
        // 0134, and is named after the firmware version.
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(cacheDir, "08A4", "0134", "V1.4.3.bin")));
        Assert.True(File.Exists(Path.Combine(cacheDir, "article_cache.json")));
    }
}
