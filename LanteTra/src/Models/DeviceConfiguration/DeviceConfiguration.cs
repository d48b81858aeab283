namespace LanteTra.Models.DeviceConfiguration;

/// <summary>
/// The NFC-configurable parameters of one fixture of a product, with the values to write; the
/// marked parameters are the ones a write changes.
/// </summary>
public sealed class DeviceConfiguration
{
    private DeviceConfiguration(ProductInfo product, IReadOnlyList<DeviceParameter> parameters)
    {
        Product = product;
        Parameters = parameters;
    }

    public ProductInfo Product { get; }

    /// <summary>The UID bytes of the fixture it was read from; null for a configuration made from defaults.</summary>
    public byte[]? RdmUid { get; set; }

    public IReadOnlyList<DeviceParameter> Parameters { get; }

    public IEnumerable<DeviceParameter> MarkedParameters => Parameters.Where(parameter => parameter.IsMarkedForSync);

    /// <summary>Every configurable parameter of the product at its default value, none marked.</summary>
    public static DeviceConfiguration CreateDefault(ProductInfo product)
    {
        return new DeviceConfiguration(product, product.ConfigurableParameters
            .Select(definition => new DeviceParameter { Definition = definition, Value = definition.DefaultValue })
            .ToList());
    }

    public DeviceParameter? FindByName(string name) => Parameters.FirstOrDefault(parameter => parameter.Definition.Name == name);

    public DeviceParameter? FindByPid(ushort pid) => Parameters.FirstOrDefault(parameter => parameter.Definition.Pid == pid);

    /// <summary>DMX channels of the selected personality; 0 when it is not known.</summary>
    public int GetCurrentFootprint()
    {
        var personality = FindByName(WellKnownParameters.DmxPersonality);
        return personality is null ? 0 : Product.DmxPersonalities.FirstOrDefault(entry => entry.Id == personality.Value)?.Length ?? 0;
    }
}
