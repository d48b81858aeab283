using LanteTra.Services;
using LanteTra.ViewModels;
using Xunit;

namespace LanteTra.Tests;

public class DemoModeTests
{
    /// <summary>The Devices page in demo mode lists the generated nodes and fixtures, with no network.</summary>
    [Fact]
    public Task Devices_page_lists_the_demo_nodes_and_fixtures() => AppSession.RunAsync(async () =>
    {
        SettingsService.Instance.Settings.DemoModeEnabled = true;
        var page = new DevicesViewModel();
        page.OnNavigatedTo();
        try
        {
            await AppSession.UntilAsync(() => page.Devices.Count == 10, "The demo devices were not listed.");
            Assert.Equal(["Demo Node 1 Port 1", "Demo Node 2 Port 1", "Demo Node 3 Port 1"], page.Nodes.Select(n => n.NodeName));
            Assert.Equal(["Zenit W300 G2", "Zenit W600 G2", "Zenit W1200 G2", "Unknown FTC Fixture"], page.Nodes[0].Devices.Select(d => d.DisplayName));
            Assert.All(page.Nodes.Skip(1), node => Assert.Equal(["Zenit W300 G2", "Zenit W600 G2", "Zenit W1200 G2"], node.Devices.Select(d => d.DisplayName)));
            Assert.Equal("Demo mode active. Showing simulated devices.", page.StatusMessage);
            // The fixtures' firmware lookups share one catalogue request, which fails here (no portal):
            // it ends within this test, so its error is not logged while a later test runs.
            await FirmwareCatalogService.Instance.EvaluateStateAsync(page.Devices[0].Uid, 1);
        }
        finally
        {
            page.OnNavigatedFrom();
            SettingsService.Instance.Settings.DemoModeEnabled = false;
        }
    });
}
