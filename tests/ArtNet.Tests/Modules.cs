using System.Runtime.CompilerServices;
using ArtNet;
using Core;
using DeviceModel;
using RDM;

namespace ArtNet.Tests;

/// <summary>
/// Registers the modules as the application does at start (their static constructors), so the
/// type registry, the PID definitions and the module settings are there.
/// </summary>
internal static class Modules
{
    public static void Register()
    {
        foreach (var t in new[] { typeof(CoreModule), typeof(RDMModule), typeof(DeviceModelModule), typeof(ArtNetModule) })
            RuntimeHelpers.RunClassConstructor(t.TypeHandle);
    }
}
