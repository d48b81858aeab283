/*
 * Registers the RDM UID handler with the shared serializer configuration and writes an object
 * holding a ushort, an RdmUid and a nested RDMSettings. It then reads the object back with
 * JSerializer and checks each value.
 */
using Core.Serializer.Json;
using RDM;
using RDM.Serialisation;
using Xunit;

namespace Core.Tests;

public class JsonTests
{
    [Fact]
    public void CObjectWithPropertiesRoundTripsThroughJSerializer()
    {
        Modules.Start();
        // As the device-model module does at start.
        CObject.SerializerConfig.Register(new RdmUidHandler());
        var fixture = CObject.Create<CObject>();
        fixture.Name = "Fixture";
        fixture.AddProperty("Universe", (ushort)3);
        fixture.AddProperty("Uid", new RdmUid("08A4:00020001"));
        var settings = CObject.Create<RDMSettings>();
        settings.PingInterval = 500;
        fixture.AddProperty<CObject>("Settings", settings);

        var w = new StringWriter();
        fixture.Write(w, new Version(1, 0));
        // Checks that the UID is written as the quoted text it was parsed from.
        Assert.Contains("\"08A4:00020001\"", w.ToString());

        // Read back as the archetype loader reads its files.
        var back = (CObject)new JSerializer(CObject.SerializerConfig).Read(new StringReader(w.ToString()), typeof(CObject), true);

        Assert.Equal("Fixture", back.Name);
        // The expected value is a boxed ushort 3, so the assertion also checks that the stored
        // value is still a ushort.
        Assert.Equal((ushort)3, back["Universe"]);
        Assert.Equal(new RdmUid("08A4:00020001"), back["Uid"]);
        Assert.Equal(500u, Assert.IsType<RDMSettings>(back["Settings"]).PingInterval);
    }
}
