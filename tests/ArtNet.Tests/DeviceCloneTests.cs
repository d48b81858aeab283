/*
 * Checks that a deep clone of a device keeps a property added at run time, and that giving the
 * clone a new RDM UID leaves the source's UID as it was.
 */
using Core;
using DeviceModel.Model;
using RDM;
using RDM.FTC;
using Xunit;

namespace ArtNet.Tests;

/// <summary>Devices made from one archetype are clones of it (CObject.CreateFromArchetype).</summary>
public class DeviceCloneTests
{
    static DeviceCloneTests() => Modules.Register();

    [Fact]
    public void Clone_of_a_device_is_independent_and_keeps_added_properties()
    {
        Device source = CObject.Create<Device>();
        source.RdmUid = new RdmUid("08A4:01340001");
        source.AddProperty("FTCDirectory", CObject.Create<FTC_Directory>());

        Device clone = Cloner.Clone(source, true)!;
        clone.RdmUid = new RdmUid("08A4:01340002");

        // The source still holds 01340001 after the clone was set to 01340002, so the two objects
        // do not share the UID.
        Assert.Equal(new RdmUid("08A4:01340001"), source.RdmUid);
        Assert.NotNull(clone.GetProperty<FTC_Directory>("FTCDirectory"));
    }
}
