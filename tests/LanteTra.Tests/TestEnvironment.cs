using System.Runtime.CompilerServices;

namespace LanteTra.Tests;

internal static class TestEnvironment
{
    /// <summary>Every service of the app keeps its files in a fresh folder of this test run.</summary>
    [ModuleInitializer]
    internal static void IsolateDataFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "LanteTra.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("LANTETRA_DATA_DIR", folder);
        // The PC/SC stand-in keeps its tag memory here, never in a file named outside the tests.
        Environment.SetEnvironmentVariable("PCSC_STUB_TAG_FILE", Path.Combine(folder, "tag.bin"));
        // The app reaches no portal but the stand-in (PortalFixture points it there): a closed port until then.
        Environment.SetEnvironmentVariable("LANTETRA_PORTAL_URL", "http://127.0.0.1:9/");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        };
    }
}
