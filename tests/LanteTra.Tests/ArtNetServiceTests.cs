using System.Diagnostics;
using System.Net;
using CalraNo.telrebex;
using CalraNo.telrebex.RDM;
using LanteTra.Services;
using Telrebex.Tests;
using Xunit;

// The app's services are singletons over one settings file: a test that changes the settings
// (here the chosen network interface) must not run beside another one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteTra.Tests;

/// <summary>The Devices page's job through ArtNetService against the stand-in node (stubs/ArtNetNode).</summary>
public sealed class ArtNetServiceTests(StandInNodeFixture node) : IClassFixture<StandInNodeFixture>
{
    [Fact]
    public async Task Discovered_fixture_takes_a_new_label_and_start_address()
    {
        // ArtNetService binds its own runtime to the node's interface, in place of the fixture's.
        await node.Runtime.DisposeAsync();
        ArtNetService service = ArtNetService.Instance;
        await service.SelectInterfaceAsync(ArtNetService.GetAvailableInterfaces().Single(i => i.Name == "lt-artnet"));
        await service.StartAsync();
        try
        {
            // Discovery lists the node's three fixtures once their details (DEVICE_INFO, labels) are read.
            for (Stopwatch waited = Stopwatch.StartNew(); service.GetDevices().Count(d => d.Details is { DeviceLabel: not "" }) < 3; await Task.Delay(50))
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10), "The stand-in node's fixtures were not discovered.");
            }

            RdmUid w300 = new(0x08A4, 0x0134_0001);
            ArtNetDeviceDetails Details() => service.GetDevices().Single(d => d.Uid == w300).Details;
            Assert.Equal(("Zenit W300 G2", (ushort)1), (Details().DeviceLabel, Details().DmxStartAddress));

            // As RdmDeviceItemViewModel writes: the SET, then the details read again from the device.
            Assert.True(await service.SetDeviceLabelAsync(w300, "Stage Left"));
            Assert.True(await service.SetDmxStartAddressAsync(w300, 300));
            Assert.True(await service.RefreshDeviceDetailsAsync(w300));
            Assert.Equal(("Stage Left", (ushort)300), (Details().DeviceLabel, Details().DmxStartAddress));
        }
        finally
        {
            await service.StopAsync();
        }
    }

    [Fact]
    public async Task Running_without_a_choice_keeps_its_interface_when_a_second_adapter_appears()
    {
        await node.Runtime.DisposeAsync();
        ArtNetService service = ArtNetService.Instance;
        AppSettings settings = SettingsService.Instance.Settings;
        (string?, string?, bool) saved = (settings.NetworkInterfaceName, settings.NetworkInterfaceAddress, settings.NetworkInterfaceSelectionMade);
        Func<IEnumerable<NetworkInterface>>? provider = NetworkInterfaceManager.PlatformInterfaceProvider;
        try
        {
            await service.SelectInterfaceAsync(ArtNetService.GetAvailableInterfaces().Single(i => i.Name == "lt-artnet"));
            await service.StartAsync();
            // As after an auto-start on the only adapter: bound, but no interface chosen by the user.
            settings.NetworkInterfaceSelectionMade = false;
            NetworkInterfaceManager.PlatformInterfaceProvider = () => [new NetworkInterface { Name = "lt-second", IPAddress = IPAddress.Parse("10.98.0.1"), Mask = IPAddress.Parse("255.255.255.0") }];

            // The bound interface is still there, so discovery keeps running on it.
            await service.ReevaluateInterfaceAsync();
            Assert.True(service.IsRunning);
            Assert.Equal("lt-artnet", service.SelectedInterface?.Name);
        }
        finally
        {
            NetworkInterfaceManager.PlatformInterfaceProvider = provider;
            await service.StopAsync();
            (settings.NetworkInterfaceName, settings.NetworkInterfaceAddress, settings.NetworkInterfaceSelectionMade) = saved;
            SettingsService.Instance.Save();
        }
    }
}
