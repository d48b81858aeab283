using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteTra.Dialogs;
using LanteTra.Services;
using LanteTra.UI;
using LanteTra.ViewModels;
using LanteTra.Views;
using Xunit;

namespace LanteTra.UI.Tests;

/// <summary>
/// Opens each page the way a user reaches it: in the main window, by its navigation key, in the
/// desktop layout and in the mobile preview layout (a portrait window). A page fails when its
/// view cannot be built or laid out, when no view is registered for its view model, or when one
/// of its bindings names a member that is not there.
/// </summary>
public sealed class PageTests
{
    private static readonly HeadlessUnitTestSession Session = StartSession();
    private static readonly List<string> BindingErrors = new();

    private static HeadlessUnitTestSession StartSession()
    {
        // The app keeps its files in a fresh folder, plays devices in demo mode (no Art-Net on
        // the network) and points the portal at a closed loopback port.
        var folder = Directory.CreateTempSubdirectory("lantetra-ui-").FullName;
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ \"DemoModeEnabled\": true }");
        Environment.SetEnvironmentVariable("LANTETRA_DATA_DIR", folder);
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", "http://127.0.0.1:9/");
        Logger.Sink = new BindingErrorSink();
        var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        // Dispatch hands back the dialog's task once it started: the test waits for it too.
        session.Dispatch(AcceptEulaAsync, CancellationToken.None).GetAwaiter().GetResult().GetAwaiter().GetResult();
        return session;
    }

    /// <summary>The user first accepts the EULA in its dialog over the main window, as at every first start.</summary>
    private static async Task AcceptEulaAsync()
    {
        var window = new MainWindow();
        window.Show();
        var check = EulaService.Instance.EnsureAcceptedAsync();
        Dispatcher.UIThread.RunJobs();
        var accept = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "btnAccept");
        accept.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await check;
        Assert.True(EulaService.Instance.IsAccepted);
        window.Close();
    }

    [Theory]
    [InlineData(false, "Devices", typeof(DevicesView))]
    [InlineData(false, "Settings", typeof(SettingsView))]
    [InlineData(false, "Log", typeof(LogView))]
    [InlineData(false, "About", typeof(AboutView))]
    [InlineData(false, "Debug", typeof(DebugView))]
    [InlineData(true, "Home", typeof(HomeView))]
    [InlineData(true, "Devices", typeof(DevicesView))]
    [InlineData(true, "NFC_Config_and_Templates", typeof(NFCConfigAndTemplatesSelectionView))]
    [InlineData(true, "NFC_Read_and_Share_Data", typeof(NFCReadAndShareDataView))]
    [InlineData(true, "NFC_Factory_reset", typeof(NFCFactoryResetView))]
    public void PageOpensWithoutErrors(bool mobile, string navKey, Type viewType)
    {
        Session.Dispatch(() =>
        {
            lock (BindingErrors) BindingErrors.Clear();
            var window = new MainWindow { Width = mobile ? 420 : 1400, Height = mobile ? 860 : 900 };
            window.Show();
            NavigationService.Shared.RequestNavigation(navKey);
            Dispatcher.UIThread.RunJobs();

            var controls = window.GetVisualDescendants().ToList();
            Assert.Equal(mobile, controls.OfType<MainView_Mobile>().Any());
            Assert.Contains(controls, c => c.GetType() == viewType);
            Assert.DoesNotContain(controls.OfType<TextBlock>(), t => t.Text?.StartsWith("No View registered") == true);
            lock (BindingErrors) Assert.True(BindingErrors.Count == 0, string.Join("\n", BindingErrors));
            window.Close();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The Devices page in demo mode, where each of the three nodes has a Zenit W300 G2: the
    /// properties panel of one shows the product picture and name, and two are one product, not mixed.
    /// </summary>
    [Fact]
    public void PropertiesShowTheProductOfTheSelectedW300G2()
    {
        Session.Dispatch(() =>
        {
            var page = new DevicesViewModel();
            page.OnNavigatedTo();
            for (var waited = Stopwatch.StartNew(); page.Devices.Count(d => d.DeviceModelId == 0x0134) < 2; Thread.Sleep(20))
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10), "The demo devices did not appear.");
                Dispatcher.UIThread.RunJobs();
            }

            var w300 = page.Devices.Where(d => d.DeviceModelId == 0x0134).ToList();
            page.SelectDevice(w300[0], extend: false);
            Assert.Equal("Zenit W300 G2", page.SelectedProperties.ProductName);
            Assert.NotNull(page.SelectedProperties.ProductImage);
            page.SelectDevice(w300[1], extend: true);
            Assert.Equal((2, false), (page.SelectedProperties.DeviceCount, page.SelectedProperties.HasMixedProducts));
            page.OnNavigatedFrom();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The About page's hidden button asks for a code: the debug code opens the Debug page, any
    /// other code leaves the About page shown.
    /// </summary>
    [Theory]
    [InlineData("61267", typeof(DebugView))]
    [InlineData("12345", typeof(AboutView))]
    public void AboutCodeOpensTheDebugPage(string code, Type viewType)
    {
        Session.Dispatch(() =>
        {
            var window = new MainWindow { Width = 1400, Height = 900 };
            window.Show();
            NavigationService.Shared.RequestNavigation("About");
            Dispatcher.UIThread.RunJobs();

            var about = (AboutViewModel)window.GetVisualDescendants().OfType<AboutView>().Single().DataContext!;
            about.ShowDebugCommand.Execute(null);
            var dialog = window.GetVisualDescendants().OfType<EditStringDialog>().Single();
            dialog.FindControl<TextBox>("txtValue")!.Text = code;
            dialog.FindControl<Button>("btnOk")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();

            var controls = window.GetVisualDescendants().ToList();
            Assert.Contains(controls, c => c.GetType() == viewType);
            Assert.DoesNotContain(controls, c => c is AboutView or DebugView && c.GetType() != viewType);
            window.Close();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    public static class TestApp
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// Collects the binding errors Avalonia logs, such as a path member that is not there. A null
    /// link in a path (a data context not set yet) is no error of the page.
    /// </summary>
    private sealed class BindingErrorSink : ILogSink
    {
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, Array.Empty<object?>());

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (IsEnabled(level, area) && !propertyValues.Contains("Value is null."))
                lock (BindingErrors) BindingErrors.Add($"{source}: {messageTemplate} {string.Join(", ", propertyValues)}");
        }
    }
}
