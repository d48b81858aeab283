using Avalonia.Headless;
using Xunit;

namespace LanteTra.Tests;

/// <summary>
/// The app's UI thread for the pages' view models, whose timers and posts run on Avalonia's
/// dispatcher: the app (its resources, for dialogs) on the headless platform, one app and one
/// dispatcher for the process as in the program, since the services' requests outlive a test.
/// </summary>
internal static class AppSession
{
    private static readonly HeadlessUnitTestSession Session = StartSession();

    private static HeadlessUnitTestSession StartSession()
    {
        // The session's UI loop holds a pool thread for good: a few more keep the app's own work
        // from waiting for new threads on a two-core machine.
        ThreadPool.GetMinThreads(out var workers, out var ports);
        ThreadPool.SetMinThreads(workers + 4, ports);
        return HeadlessUnitTestSession.StartNew(typeof(TestApp), AvaloniaTestIsolationLevel.PerAssembly);
    }

    /// <summary>Runs the test body on the UI thread until its task ends.</summary>
    public static Task RunAsync(Func<Task> body) => Session.Dispatch(async () =>
    {
        await body();
        return true;
    }, CancellationToken.None);

    /// <summary>Waits, letting the UI thread run, until the condition holds; fails after the timeout.</summary>
    public static async Task UntilAsync(Func<bool> condition, string failure, int seconds = 10)
    {
        for (var waited = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(50))
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(seconds), failure);
        }
    }

    /// <summary>
    /// The app without what it does once started: its catalogue fetch would keep, for an hour, the
    /// download links of whichever portal stand-in runs at that moment, for all later tests.
    /// </summary>
    private sealed class TestApp : App
    {
        public override void OnFrameworkInitializationCompleted()
        {
        }
    }
}
