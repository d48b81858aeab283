using LanteTra.Models.DeviceConfiguration;
using LanteTra.Services;
using Xunit;

namespace LanteTra.Tests;

public class TemplateServiceTests
{
    [Fact]
    public void Capture_then_apply_carries_the_settings_but_not_the_start_address()
    {
        ProductInfo product = Assert.Single(ProductInfoService.Instance.Products, p => p.DisplayName == "Zenit W300 G2");
        DeviceConfiguration source = DeviceConfiguration.CreateDefault(product);
        source.FindByName("CURVE")!.Value = 3;
        source.FindByName(WellKnownParameters.DmxPersonality)!.Value = 2;
        // A non-default start address, so the test can show it is not carried over.
        source.FindByName(WellKnownParameters.DmxStartAddress)!.Value = 100;

        DeviceTemplateEntry template = TemplateService.Instance.Capture("Stage left", source);
        // Exported and imported again, as a .ctl file travels.
        template = TemplateService.Instance.Deserialize(new MemoryStream(TemplateService.Instance.Serialize(template)))!;

        DeviceConfiguration target = DeviceConfiguration.CreateDefault(product);
        TemplateService.Instance.Apply(template, target);

        // A footprint of 8 follows from personality 2, which shows the applied personality took
        // effect on the target.
        Assert.Equal((3, 2, 8), (target.FindByName("CURVE")!.Value, target.FindByName(WellKnownParameters.DmxPersonality)!.Value, target.GetCurrentFootprint()));
        DeviceParameter startAddress = target.FindByName(WellKnownParameters.DmxStartAddress)!;
        // The start address stays at the target's default of 1 and unmarked. Applying a template
        // never moves a device's address.
        Assert.Equal((1, false), (startAddress.Value, startAddress.IsMarkedForSync));
        // Every captured value is marked, so an NFC write sends all of them.
        Assert.Equal(target.Parameters.Count - 1, target.MarkedParameters.Count());
    }

    [Fact]
    public void Only_marked_parameters_are_written_to_a_device()
    {
        ProductInfo product = ProductInfoService.Instance.Products[0];
        DeviceTemplateEntry template = TemplateService.CreateDefault("Partial", product);
        // A default template marks nothing, so this one flag decides the whole write set.
        template.MarkedForSyncStates["FAN_MODE"] = true;

        Assert.Equal(["FAN_MODE"], TemplateService.GetDefinitionsToWrite(template, product).Select(d => d.Name));
    }
}
