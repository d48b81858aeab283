using System.Net;
using System.Net.Sockets;
using CalraNo.evvera;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Evvera.Tests;

/// <summary>Runs the portal stand-in (stubs/Portal) on a free loopback port and points 003 at it.</summary>
public sealed class PortalFixture : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, so the real address is only known once the app has
    /// started.
    /// </summary>
    public WebApplication App { get; } = Portal.PortalServer.Build(["--urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    public string Url { get; }

    public PortalFixture()
    {
        App.Start();
        // Read after Start because App.Urls holds the bound port only then.
        Url = App.Urls.First();
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", Url);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", null);
        App.DisposeAsync().AsTask().Wait();
    }
}

/// <summary>
/// xUnit shares one PortalFixture across this class but creates a new class instance for each test,
/// so web and log start fresh in every test.
/// </summary>
public class PortalJobsTests : IClassFixture<PortalFixture>
{
    private static readonly string FirmwareFile = Path.Combine(AppContext.BaseDirectory, "data", "firmware", "ZW300G2", "ZW300G2_V1.4.3.bin");
    private readonly PortalFixture portal;
    private readonly AHWebServicesWindows web = new();
    private readonly List<string> log = [];

    public PortalJobsTests(PortalFixture portal)
    {
        this.portal = portal;
        // Collects the client's log so tests can check for messages starting with "Error:".
        web.OnLogMessage += (_, message) => log.Add(message);
    }

    [Fact]
    public async Task GetArticleInfos_reads_articles_and_their_firmware()
    {
        ArticleInfo article = Assert.Single(await web.GetArticleInfos(null, null, null, null, CancellationToken.None));
        Assert.Equal(("ZW300G2", "08A4", "0134", 2), (article.ArticleNumber, article.BelritoFirmwareRDMManufacturerId, article.BelritoFirmwareRDMProductFilter, article.BelritoFirmwareRDMFirmwareUpdatePriority));
        FirmwareInfo firmware = Assert.Single(article.Firmwares);
        // The expected size is read from the same firmware file on disk that the download test
        // compares byte for byte.
        Assert.Equal((".bin", new FileInfo(FirmwareFile).Length, "V1.4.3", "66563"),
            (firmware.FileExtension, firmware.FileSizeBytes, firmware.BelritoFirmwareRDMSoftwareVersionLabel, firmware.BelritoFirmwareRDMSoftwareVersionId));
    }

    [Fact]
    public async Task DownloadFileAsync_returns_the_file_and_reports_progress_to_the_end()
    {
        FirmwareInfo firmware = (await web.GetArticleInfos(null, null, null, null, CancellationToken.None)).Single().Firmwares.Single();
        ProgressRecorder progress = new();
        byte[] bytes = await web.DownloadFileAsync(firmware.DownloadLink, progress, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(FirmwareFile), bytes);
        // Completion is the final reported value of 1.0.
        Assert.Equal(1.0, progress.Values.Last());
    }

    [Fact]
    public async Task GetIPTesterPresetsAsync_reads_the_presets()
    {
        List<IPTesterPreset> presets = await web.GetIPTesterPresetsAsync(CancellationToken.None);
        Assert.Equal([IPTesterMode.Pressure, IPTesterMode.PressureAndVacuum], presets.Select(p => p.Mode));
        Assert.Equal((20000.0, "08A4", new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero)), (presets[0].PressureTargetValue, presets[0].RdmManufacturerId, presets[0].ModifiedAt));
        Assert.Equal(-15000.0, presets[1].VacuumTargetValue);
    }

    [Fact]
    public async Task AuthenticateAPIUser_then_inbox_send_list_and_delete()
    {
        await web.AuthenticateAPIUser("tester", "tester-password", CancellationToken.None);
        Assert.True(web.IsAuthenticated);
        // A one-minute margin on each side of one hour allows for the time between issuing the
        // token and this check.
        Assert.InRange(web.AuthInfo!.ValidUntil, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));

        await web.SendDataToInbox("LANTETRA_ERROR_LOG_FILE", new() { ["LogFileName"] = "log.txt", ["LogFileContent"] = "line 1\nline 2" }, CancellationToken.None);
        InboxItem item = Assert.Single(await web.GetInboxItems(null, null, "LANTETRA_ERROR_LOG_FILE", null, CancellationToken.None));
        Assert.Equal(("tester", "line 1\nline 2"), (item.CreatedBy, item.Data["LogFileContent"]));

        await web.DeleteInboxItem(item, CancellationToken.None);
        Assert.Empty(await web.GetInboxItems(null, null, "LANTETRA_ERROR_LOG_FILE", null, CancellationToken.None));
        // Passing calls can still log; only error messages fail the test.
        Assert.DoesNotContain(log, message => message.StartsWith("Error:"));
    }

    [Fact]
    public async Task A_portal_that_is_not_running_is_reported_as_an_error()
    {
        // Binding to port 0 and then stopping yields a port that was free a moment ago and now has
        // no listener.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", $"http://127.0.0.1:{closedPort}");
        try
        {
            // The failure shows up as an empty result and a logged error, not as an exception.
            Assert.Empty(await web.GetArticleInfos(null, null, null, null, CancellationToken.None));
            Assert.Contains(log, message => message.StartsWith("Error: Exception while retrieving Articles"));
        }
        finally
        {
            // Restored in finally so the other tests in this class still reach the fixture's
            // portal.
            Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", portal.Url);
        }
    }

    /// <summary>
    /// Report adds each value directly, so every value reported before DownloadFileAsync returns is
    /// already in Values.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }
}
