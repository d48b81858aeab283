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
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        };
    }
}
