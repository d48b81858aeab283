using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Core;
using DeviceModel;
using RDM;
using ReactiveUI.Avalonia;
using Xunit;

namespace AvaloniaCommon.Tests;

/// <summary>
/// Each control and window of AvaloniaCommon that can be made without arguments opens: it loads, and
/// everything it shows has its theme. A window opens on its own; a control opens in a window of the
/// host, which gives the DataGrid theme to the 001 controls it shows.
/// </summary>
public sealed class ControlTests
{
    public static TheoryData<Type> Controls = new(typeof(UpdateIndicator).Assembly.GetExportedTypes()
        .Where(t => typeof(Control).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null));

    [Theory]
    [MemberData(nameof(Controls))]
    public void Control_opens_without_a_load_error(Type type) => TestApp.Session.Dispatch(() =>
    {
        var control = (Control)Activator.CreateInstance(type)!;
        var window = control as Window ?? new Window { Styles = { new StyleInclude(new Uri("avares://AvaloniaCommon.Tests/")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") } }, Content = control };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.All(window.GetVisualDescendants().OfType<TemplatedControl>(), c => Assert.True(c.Template != null, c.GetType() + " has no template"));
        window.Close();
    }, CancellationToken.None).GetAwaiter().GetResult();
}

/// <summary>A host application as the program has one: the Fluent theme, ReactiveUI and 001's icon sets.</summary>
public class TestApp : Application
{
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    class TestProject : CProject { }
    class TestApplication : CApplication<TestApplication, TestProject> { }
    static Task? modules;

    /// <summary>Starts the application object, then the modules, once, as the program does.</summary>
    public static Task StartModules() => modules ??= Start();

    static async Task Start()
    {
        _ = TestApplication.Instance;
        await CModules.Initialize(typeof(CoreModule), typeof(RDMModule), typeof(DeviceModelModule), typeof(AvaloniaCommonModule));
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { });

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AvaloniaCommon.Tests/")) { Source = new Uri("avares://AvaloniaCommon/IconSets.axaml") });
    }
}
