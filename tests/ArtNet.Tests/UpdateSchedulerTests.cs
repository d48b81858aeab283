/*
 * Builds a node with two dummy ports holding five dummy fixtures, each with a firmware slot that
 * accepts uploads. It checks that UpdateScheduler starts updates only up to the per-node and
 * per-port limits in the RDM settings. When a running update is cancelled, a waiting one starts in
 * its place. WaitUntil polls for these changes, which happen asynchronously.
 */
using Core;
using DeviceModel.Components;
using DeviceModel.Model;
using RDM;
using RDM.DeviceComponents.FTC;
using RDM.FTC;
using Xunit;

namespace ArtNet.Tests;

/// <summary>Firmware updates scheduled for many fixtures of one node run within the RDM settings' limits.</summary>
public class UpdateSchedulerTests
{
    static UpdateSchedulerTests() => Modules.Register();

    private static Device DemoFixture(Universe universe, ushort instance)
    {
        Device device = CObject.Create<Device>();
        device.RdmUid = new RdmUid(0x08A4, 0x0134, instance);
        device.IsDummy = true;
        FTC_Directory directory = CObject.Create<FTC_Directory>();
        directory.Entries.Add(new FileSlot(1, "FIRMWARE", "bin", FTC_Responder_Capabilities.Accept_Upload));
        device.AddProperty("FTCDirectory", directory);
        universe.Devices.Add(device);
        return device;
    }

    [Fact]
    public async Task Updates_start_only_while_node_and_port_are_under_their_limits()
    {
        RDMModule.Get().Settings.MaxUpdatesPerNode = 3;
        RDMModule.Get().Settings.MaxUpdatesPerPort = 2;
        Controller node = CObject.Create<Controller>("Node");
        Universe port1 = Universe.CreateDummy(1, 1), port2 = Universe.CreateDummy(2, 2);
        node.Universes.Add(port1);
        node.Universes.Add(port2);
        // Instances 1 to 3 go on port 1 and instances 4 and 5 on port 2, in the order the
        // scheduler receives them.
        Device[] fixtures = [DemoFixture(port1, 1), DemoFixture(port1, 2), DemoFixture(port1, 3), DemoFixture(port2, 4), DemoFixture(port2, 5)];
        UpdateTask[] updates = fixtures.Select(d => new UpdateTask(d, new byte[4096])).ToArray();

        var scheduler = new UpdateScheduler();
        scheduler.ScheduleUpdates(updates);

        // Port 1 takes two, port 2 the third; the node is then full.
        Assert.Equal([true, true, false, true, false], updates.Select(u => u.Scheduled));

        // A finished update frees its slot for the next one waiting on that port.
        await WaitUntil(() => updates.All(u => u.IsRunning));
        // Cancelling fixture 1 ends its update. Fixture 3, waiting on port 1, then takes its slot.
        // Fixture 5 keeps waiting because the node is back at its limit of three.
        await fixtures[0].Cancel();
        await WaitUntil(() => updates[2].Scheduled);
        Assert.Equal([false, true, true, true, false], updates.Select(u => u.Scheduled));

        foreach (Device d in fixtures)
            await d.Cancel();
        await WaitUntil(() => updates.All(u => !u.Scheduled));
    }

    /// <summary>
    /// Polls up to 1000 times at 10 ms, about ten seconds in all, then asserts the condition, so a
    /// timeout fails the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 1000 && !condition(); i++)
            await Task.Delay(10);
        Assert.True(condition());
    }
}
