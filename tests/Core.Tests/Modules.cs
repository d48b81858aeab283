using Core;
using RDM;

namespace Core.Tests;

/// <summary>
/// Starts the Core and RDM modules once per test run, as an application does: the application
/// object first, then CModules.Initialize with the module types.
/// </summary>
public static class Modules
{
    class TestProject : CProject { }
    class TestApplication : CApplication<TestApplication, TestProject> { }

    static readonly Lazy<bool> Started = new(() =>
    {
        _ = TestApplication.Instance;
        CModules.Initialize(typeof(CoreModule), typeof(RDMModule)).GetAwaiter().GetResult();
        return true;
    });

    public static void Start() => _ = Started.Value;
}
