using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CalraNo.solmelor.Models;
using CalraNo.solmelor.Simulation;
using DialogHostAvalonia;
using LanteTra.Dialogs;
using LanteTra.Services;
using LanteTra.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

// The IP tester service, the simulator and the preset library are shared by every test here.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteTra.IpTester.Tests;

/// <summary>
/// The IP tester page against the simulator of CalraNo.solmelor: the simulated tester is plugged in and the service
/// finds it by its own port poll; the page runs on Avalonia's headless UI thread in a window that holds the dialog
/// host, and the portal stand-in serves the cloud presets.
/// </summary>
public sealed class IpTesterPageFixture : IDisposable
{
    private readonly WebApplication portal = Portal.PortalServer.Build(["--urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    private readonly HeadlessUnitTestSession session;

    public IpTesterPageFixture()
    {
        Environment.SetEnvironmentVariable("LANTETRA_DATA_DIR", Directory.CreateTempSubdirectory("lantetra-iptester-").FullName);
        portal.Start();
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", portal.Urls.First());
        // The session's UI loop holds a pool thread for good: a few more keep the tester's answers
        // from waiting for new threads (and timing out) on a two-core machine.
        ThreadPool.GetMinThreads(out var workers, out var ports);
        ThreadPool.SetMinThreads(workers + 4, ports);
        // One app and one dispatcher for all tests, as in the program: the service's work outlives a test.
        session = HeadlessUnitTestSession.StartNew(typeof(TestApp), AvaloniaTestIsolationLevel.PerAssembly);
        // The simulator's events go to the app's UI thread, which is set up first.
        session.Dispatch(() => IpTesterSimulator.Instance.SetEnabled(true), CancellationToken.None).Wait();
    }

    /// <summary>Shows the page with a session and the device presets read, runs the test, then leaves the page.</summary>
    public Task RunAsync(Func<IpTesterViewModel, Task> test) => session.Dispatch(async () =>
    {
        var window = new Window { Content = new DialogHost() };
        window.Show();
        var page = new IpTesterViewModel();
        try
        {
            // The watcher's own poll (private; the watcher runs on Windows and macOS only) probes the simulated port.
            await (Task)typeof(IpTesterService).GetMethod("PollAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(IpTesterService.Instance, [CancellationToken.None])!;
            page.OnNavigatedTo();
            await Until(() => page.IsConnected && page.Control.Presets.Count > 0 && !page.Workspace.IsBusy);
            await test(page);
            return true;
        }
        finally
        {
            page.OnNavigatedFrom();
            window.Close();
        }
    }, CancellationToken.None);

    /// <summary>Runs a test body on the app's UI thread, without the page.</summary>
    public Task OnUiThread(Action body) => session.Dispatch(body, CancellationToken.None);

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the page.");
            await Task.Delay(50);
        }
    }

    /// <summary>Presses the confirm button of the confirmation dialog once the page shows it.</summary>
    public static async Task ConfirmAsync()
    {
        IpTesterPresetConfirmDialog? dialog = null;
        await Until(() => (dialog = DialogHost.Current?.GetLogicalDescendants().OfType<IpTesterPresetConfirmDialog>().FirstOrDefault()) is not null);
        dialog!.FindControl<Button>("btnConfirm")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public void Dispose()
    {
        session.Dispose();
        portal.DisposeAsync().AsTask().Wait();
    }

    public static class TestApp
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>The tests that share the fixture's UI thread.</summary>
[CollectionDefinition(Name)]
public sealed class IpTesterPageCollection : ICollectionFixture<IpTesterPageFixture>
{
    public const string Name = "IP tester page";
}

[Collection(IpTesterPageCollection.Name)]
public sealed class IpTesterPageTests(IpTesterPageFixture fixture)
{
    [Fact]
    public Task PageConnectsAndShowsTheStatusOfTheTester() => fixture.RunAsync(async page =>
    {
        Assert.Equal("Connected", page.StatusText);
        await IpTesterPageFixture.Until(() => page.Control.HasStatus);
        Assert.Equal("Ready", page.Control.StatusText);
        Assert.Matches(@"^SIM-IPTESTER · -?\d+[.,]\d mBar$", page.SensorInfoText);
        Assert.Contains(page.Control.Presets, entry => entry.Preset.Name == "Housing Small");

        page.OnNavigatedFrom();
        await IpTesterPageFixture.Until(() => page.StatusText == "Detected");
    });

    [Fact]
    public Task PressureTestRunsToItsStoredResult() => fixture.RunAsync(async page =>
    {
        var control = StartablePressureTest(page, "Run to result");
        var notifications = Notifications(control);

        await control.StartCommand.ExecuteAsync(null);
        await IpTesterPageFixture.Until(() => control.IsTestRunning);
        // Once the tester is Ready again, starting stays blocked until the stored result was evaluated.
        await IpTesterPageFixture.Until(() => !control.IsTestRunning, 30);
        Assert.False(control.StartCommand.CanExecute(null));
        await IpTesterPageFixture.Until(() => control.PlotCaption == "STORED MEASUREMENT", 30);

        Assert.Equal((TestResult.Ok, "Run to result"), (control.LastResult, control.LastResultName));
        Assert.Equal(IpTesterNotificationKind.Success, Assert.Single(notifications).Kind);
        await IpTesterPageFixture.Until(() => control.StartCommand.CanExecute(null));
    });

    [Fact]
    public Task StoppedRunEndsAsStopped() => fixture.RunAsync(async page =>
    {
        var control = StartablePressureTest(page, "Stopped run");
        var notifications = Notifications(control);

        await control.StartCommand.ExecuteAsync(null);
        await IpTesterPageFixture.Until(() => control.IsTestRunning);
        await control.StopCommand.ExecuteAsync(null);
        await IpTesterPageFixture.Until(() => control.StatusMessage != "Test stopped.");

        Assert.Equal("Stopped.", control.StatusMessage);
        Assert.Null(control.LastResult);
        Assert.Empty(notifications);
        // A stopped run has no result to wait for, so a new test can be started at once.
        Assert.True(control.StartCommand.CanExecute(null));
    });

    [Fact]
    public Task DevicePresetsAreListedWrittenAndDeleted() => fixture.RunAsync(async page =>
    {
        var presets = OpenSection<IpTesterPresetsViewModel>(page);
        var workspace = page.Workspace;
        // The cloud's presets replace the bundled ones once the page's first refresh has ended.
        await IpTesterPageFixture.Until(() => !workspace.IsCloudRefreshing && presets.LibraryItems.Any(item => item.Record.Name == "Zenit W300 G2 pressure test"));
        var onDevice = workspace.DeviceCount;
        Assert.Equal(onDevice, page.Control.Presets.Count);
        Assert.Contains(presets.DeviceItems, item => item.Record.Name == "Housing Small");
        var listEnabled = new List<bool>();
        presets.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(presets.IsListEnabled))
                listEnabled.Add(presets.IsListEnabled);
        };

        var name = presets.LibraryItems.First(item => item.Record.IsOfficial && !item.Record.IsOnDevice).Record.Name;
        presets.LibraryItems.Single(item => item.Record.Name == name).IsChecked = true;
        await presets.TransferCheckedCommand.ExecuteAsync(null);
        // The lists are disabled while the transfer runs.
        Assert.Contains(false, listEnabled);
        Assert.True(presets.IsListEnabled);
        await workspace.LoadFromDeviceAsync();
        Assert.True(workspace.Find(name)!.DeviceMatches);
        Assert.Equal(onDevice + 1, workspace.DeviceCount);

        presets.DeviceItems.Single(item => item.Record.Name == name).IsChecked = true;
        var deleting = presets.DeleteDeviceCheckedCommand.ExecuteAsync(null);
        await IpTesterPageFixture.ConfirmAsync();
        await deleting;
        await workspace.LoadFromDeviceAsync();
        Assert.False(workspace.Find(name)!.IsOnDevice);
        Assert.Equal(onDevice, workspace.DeviceCount);
    });

    [Fact]
    public Task CloudPresetsComeFromThePortal() => fixture.RunAsync(async page =>
    {
        var presets = OpenSection<IpTesterPresetsViewModel>(page);
        var notifications = new List<IpTesterNotification>();
        presets.NotificationRequested += (_, notification) => notifications.Add(notification);

        await presets.RefreshCloudCommand.ExecuteAsync(null);
        await IpTesterPageFixture.Until(() => presets.LibraryItems.Any(item => item.Record.Name == "Zenit W300 G2 pressure test"));

        Assert.Contains(new IpTesterNotification("BELRITO presets updated", "2 presets are available.", IpTesterNotificationKind.Success), notifications);
        Assert.StartsWith("BELRITO presets as of ", page.Workspace.LibrarySourceText);
        var cloud = presets.LibraryItems.Single(item => item.Record.Name == "Zenit W300 G2 pressure test").Record;
        Assert.True(cloud.IsOfficial);
        Assert.Equal(20000f, cloud.Library!.ToPreset().Pressure.TargetValuePa);
    });

    [Fact]
    public Task ResultsAreListedAndFilteredToTheFailedOnes() => fixture.RunAsync(async page =>
    {
        var results = OpenSection<IpTesterResultsViewModel>(page);
        await IpTesterPageFixture.Until(() => !results.IsLoading);
        Assert.Equal(results.StoredResultCount, results.FilteredResults.Count);
        Assert.Contains(results.FilteredResults, entry => entry.Info!.Name == "DEMO_0001");

        results.SelectedFilter = results.FilterOptions.Single(option => option.Label == "Failed");

        Assert.Equal(results.FailedCount, results.FilteredResults.Count);
        Assert.All(results.FilteredResults, entry => Assert.Equal(TestResult.Leaky, entry.Info!.Result));
        Assert.Contains(results.FilteredResults, entry => entry.Info!.Name == "DEMO_0003");
    });

    [Fact]
    public Task ErrorLogIsReadAndOneEntryDeleted() => fixture.RunAsync(async page =>
    {
        // Opening the section starts a load; a reload right away replaces it instead of adding the entries twice.
        var logs = OpenSection<IpTesterLogsViewModel>(page);
        await logs.ReloadCommand.ExecuteAsync(null);
        await IpTesterPageFixture.Until(() => logs.HasEntries);
        Assert.Equal(["Pressure build timeout", "No pressure change"], logs.Entries.Select(entry => entry.DescriptionText));

        await logs.DeleteCommand.ExecuteAsync(logs.Entries[0]);
        Assert.Equal("1", Assert.Single(logs.Entries).NumberText);

        await logs.ReloadCommand.ExecuteAsync(null);
        Assert.Equal("No pressure change", Assert.Single(logs.Entries).DescriptionText);
    });

    [Fact]
    public Task FirmwareUpdateCompletesOnceTheTesterIsBack() => fixture.RunAsync(async page =>
    {
        var firmware = OpenSection<IpTesterFirmwareViewModel>(page);
        var states = new List<string>();
        page.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(page.StatusText))
                states.Add(page.StatusText);
        };
        // Headless Avalonia has no file picker: the image is put where the picked file would be read into.
        typeof(IpTesterFirmwareViewModel).GetField("_image", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(firmware, new byte[3000]);

        await firmware.StartUpdateCommand.ExecuteAsync(null);
        await IpTesterPageFixture.Until(() => firmware.StatusText == "Completed" && !page.Workspace.IsBusy);

        Assert.Contains("Restarting", states);
        Assert.Equal("Connected", page.StatusText);
        Assert.All(firmware.Steps, step => Assert.Equal(IpTesterFirmwareStepState.Done, step.State));
    });

    private static T OpenSection<T>(IpTesterViewModel page) where T : IpTesterSectionViewModel
    {
        var section = page.Sections.OfType<T>().Single();
        page.Home.OpenSectionCommand.Execute(section);
        return section;
    }

    /// <summary>A manual pressure test short enough for a test: 1.2 s build-up, 3 s settling and a 1 s hold.</summary>
    private static IpTesterControlViewModel StartablePressureTest(IpTesterViewModel page, string name)
    {
        var control = OpenSection<IpTesterControlViewModel>(page);
        control.IsManualMode = true;
        control.SelectedManualModeOption = control.ManualModeOptions.Single(option => option.Mode == TestMode.Pressure);
        control.PressureHoldTimeSeconds = 1;
        control.PressureTimeoutSeconds = 2;
        control.ResultName = name;
        return control;
    }

    private static List<IpTesterNotification> Notifications(IpTesterControlViewModel control)
    {
        var notifications = new List<IpTesterNotification>();
        control.NotificationRequested += (_, notification) => notifications.Add(notification);
        return notifications;
    }
}
