using System.Diagnostics;
using CalraNo.telrebex;
using CalraNo.telrebex.RDM;
using Xunit;

namespace Telrebex.Tests;

/// <summary>
/// Starts the stand-in Art-Net node (stubs/ArtNetNode) in its network namespace through
/// stubs/ArtNetNode/netns.sh (needs root and iproute2) and runs an ArtNetRuntime on this side of the
/// veth pair with the operations ArtNetService adds.
/// </summary>
public sealed class StandInNodeFixture : IAsyncLifetime
{
    private static readonly string StubDirectory = FindStubDirectory();

    /// <summary>
    /// Telrebex.Tests and LanteTra.Tests both run the node in the one namespace on UDP 6454, and
    /// dotnet test may run the two at once: this file lock gives the namespace to one at a time.
    /// </summary>
    private static readonly string LockFile = Path.Combine(Path.GetTempPath(), "lantetra-artnet.lock");
    private FileStream? _lock;
    private Process? _node;

    public ArtNetRuntime Runtime { get; private set; } = null!;

    public ArtNetRdmOperation Rdm { get; private set; } = null!;

    public ArtNetFtcUploadOperation Ftc { get; private set; } = null!;

    public RdmUid ControllerUid { get; } = new(0x7FF0, 0x00C0FFEE);

    public async Task InitializeAsync()
    {
        while (_lock is null)
        {
            try { _lock = new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(200); }
        }

        await RunScriptAsync("up");

        // The node's build output sits beside the tests' one: bin/<configuration>/<framework>.
        DirectoryInfo output = new(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string nodeDll = Path.Combine(StubDirectory, "bin", output.Parent!.Name, output.Name, "ArtNetNode.dll");
        _node = Process.Start(new ProcessStartInfo("ip", ["netns", "exec", "lantetra-artnet", "dotnet", nodeDll])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // The node prints one line once its socket is bound.
        string? banner = await _node.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
        if (banner is null)
        {
            Assert.Fail($"The stand-in node did not start: {await _node.StandardError.ReadToEndAsync()}");
        }

        NetworkInterface hostSide = NetworkInterfaceManager.GetAvailableInterfaces().Single(i => i.Name == "lt-artnet");
        Runtime = new ArtNetRuntime(hostSide, new ArtNetRuntimeOptions { TickInterval = TimeSpan.FromMilliseconds(50) });
        Runtime.AddOperation(new ArtNetNodeDiscoveryOperation(TimeSpan.FromMilliseconds(500)));
        Runtime.AddOperation(new ArtNetDeviceDiscoveryOperation(TimeSpan.FromMilliseconds(800)));
        Rdm = new ArtNetRdmOperation(ControllerUid, TimeSpan.FromMilliseconds(1500), 4)
        {
            RetryDelay = TimeSpan.FromMilliseconds(150),
            InterRequestDelay = TimeSpan.FromMilliseconds(20)
        };
        Runtime.AddOperation(Rdm);
        Ftc = new ArtNetFtcUploadOperation(ControllerUid, null, 3, 1, 4);
        Runtime.AddOperation(Ftc);
        Runtime.AddOperation(new ArtNetDeviceKeepAliveOperation(Rdm, TimeSpan.FromMilliseconds(1000), 3));
        await Runtime.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (Runtime is not null)
        {
            await Runtime.DisposeAsync();
        }

        if (_node is { HasExited: false })
        {
            _node.Kill(entireProcessTree: true);
            await _node.WaitForExitAsync();
        }

        await RunScriptAsync("down");
        _lock?.Dispose();
    }

    /// <summary>
    /// Waits until discovery has registered the device.
    /// </summary>
    public async Task<ArtNetRdmDevice> DeviceAsync(RdmUid uid)
    {
        for (Stopwatch waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(5); await Task.Delay(50))
        {
            if (Runtime.Devices.FirstOrDefault(d => d.Uid == uid) is { } device)
            {
                return device;
            }
        }

        throw new TimeoutException($"Device {uid} was not discovered.");
    }

    private static async Task RunScriptAsync(string command)
    {
        using Process script = Process.Start(new ProcessStartInfo("sh", [Path.Combine(StubDirectory, "netns.sh"), command])
        {
            RedirectStandardError = true,
        })!;
        string error = await script.StandardError.ReadToEndAsync();
        await script.WaitForExitAsync();
        Assert.True(script.ExitCode == 0, $"netns.sh {command} failed (it needs root and iproute2): {error}");
    }

    private static string FindStubDirectory()
    {
        for (DirectoryInfo? directory = new(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            string candidate = Path.Combine(directory.FullName, "stubs", "ArtNetNode");
            if (File.Exists(Path.Combine(candidate, "netns.sh")))
            {
                return candidate;
            }
        }

        throw new DirectoryNotFoundException("stubs/ArtNetNode not found above the test output.");
    }
}
