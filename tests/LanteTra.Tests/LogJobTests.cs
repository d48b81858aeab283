using LanteTra.Services;
using LanteTra.ViewModels;
using Xunit;

namespace LanteTra.Tests;

public class LogJobTests : IClassFixture<PortalFixture>
{
    /// <summary>
    /// The Log page's "Send to Backend": without a portal account it names the two variables to
    /// set; with them it signs in and the log arrives in the portal's inbox.
    /// </summary>
    [Fact]
    public Task Send_to_backend_needs_the_portal_account_and_reaches_the_inbox() => AppSession.RunAsync(async () =>
    {
        // As at a program start: nobody signed in yet.
        WebServiceClient.Instance.Api.AuthInfo = null;
        // The log collects while it is switched on (Debug page).
        LogService.Instance.IsEnabled = true;
        LogService.Instance.Info("LogJobTests", "marker line for the inbox");
        var page = new LogViewModel();

        await page.SendToBackendCommand.ExecuteAsync(null);
        Assert.Contains("LANTETRA_PORTAL_USER", page.StatusMessage);
        Assert.Contains("LANTETRA_PORTAL_PASSWORD", page.StatusMessage);

        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_USER", "tester");
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_PASSWORD", "tester-password");
        try
        {
            await page.SendToBackendCommand.ExecuteAsync(null);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LANTETRA_PORTAL_USER", null);
            Environment.SetEnvironmentVariable("LANTETRA_PORTAL_PASSWORD", null);
            LogService.Instance.IsEnabled = false;
        }

        Assert.EndsWith("sent to backend.", page.StatusMessage);
        var item = Assert.Single(await WebServiceClient.Instance.Api.GetInboxItems(null, null, "LANTETRA_ERROR_LOG_FILE", null, CancellationToken.None));
        Assert.Equal("tester", item.CreatedBy);
        Assert.Contains("marker line for the inbox", item.Data["LogFileContent"]);
        Assert.Equal($"Log '{item.Data["LogFileName"]}' sent to backend.", page.StatusMessage);
    });
}
