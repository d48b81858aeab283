using System.Text.Json;
using CalraNo.telrebex.RDM;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.Services;

/// <summary>
/// The configuration templates, stored in templates.json in the local storage folder and
/// exchanged as .ctl files. A template holds the values of a product's editable parameters except
/// the DMX start address, which stays per fixture.
/// </summary>
public sealed class TemplateService
{
    private const string LogSource = "Template";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly List<DeviceTemplateEntry> templates = [];
    private readonly string filePath = Path.Combine(SettingsService.Instance.LocalStorageFolder, "templates.json");

    public static TemplateService Instance { get; } = new();

    private TemplateService()
    {
        try
        {
            if (File.Exists(filePath))
            {
                templates.AddRange(JsonSerializer.Deserialize<List<DeviceTemplateEntry>>(File.ReadAllText(filePath)) ?? []);
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "The templates could not be read.", ex);
        }
    }

    public void Add(DeviceTemplateEntry template)
    {
        templates.Add(template);
        Save();
    }

    public void Remove(DeviceTemplateEntry template)
    {
        templates.Remove(template);
        Save();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(filePath, JsonSerializer.Serialize(templates, JsonOptions));
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "The templates could not be saved.", ex);
        }
    }

    public DeviceTemplateEntry? FindById(string? id) => templates.FirstOrDefault(template => template.Id == id);

    public IReadOnlyList<DeviceTemplateEntry> GetTemplatesFor(ProductInfo product)
        => templates.Where(template => IsFor(template, product)).ToList();

    /// <summary>The product's stored templates become exactly the given ones.</summary>
    public void ReplaceTemplatesFor(ProductInfo product, IEnumerable<DeviceTemplateEntry> replacement)
    {
        var list = replacement.ToList();
        templates.RemoveAll(template => IsFor(template, product));
        templates.AddRange(list);
        Save();
    }

    /// <summary>A template of the configuration's current values, every one of them marked.</summary>
    public DeviceTemplateEntry Capture(string name, DeviceConfiguration configuration)
    {
        var template = CreateEntry(name, configuration.Product);
        foreach (var definition in GetEditableDefinitions(configuration.Product))
        {
            if (configuration.FindByName(definition.Name) is { } parameter)
            {
                template.ParameterValues[definition.Name] = parameter.Value;
                template.MarkedForSyncStates[definition.Name] = true;
            }
        }

        return template;
    }

    /// <summary>Sets the template's marked values on the configuration and marks them for writing.</summary>
    public void Apply(DeviceTemplateEntry template, DeviceConfiguration configuration)
    {
        foreach (var parameter in configuration.Parameters)
        {
            var name = parameter.Definition.Name;
            if (name != WellKnownParameters.DmxStartAddress && IsMarked(template, name) && template.ParameterValues.TryGetValue(name, out var value))
            {
                parameter.Value = value;
                parameter.IsMarkedForSync = true;
            }
        }
    }

    public byte[] Serialize(DeviceTemplateEntry template) => JsonSerializer.SerializeToUtf8Bytes(template, JsonOptions);

    public DeviceTemplateEntry? Deserialize(Stream stream) => JsonSerializer.Deserialize<DeviceTemplateEntry>(stream);

    public static DeviceTemplateEntry Clone(DeviceTemplateEntry template) => new()
    {
        Id = template.Id,
        Name = template.Name,
        DeviceKey = template.DeviceKey,
        DeviceName = template.DeviceName,
        ParameterValues = new Dictionary<string, int>(template.ParameterValues),
        MarkedForSyncStates = new Dictionary<string, bool>(template.MarkedForSyncStates)
    };

    /// <summary>Every editable parameter at its default value, none marked.</summary>
    public static DeviceTemplateEntry CreateDefault(string name, ProductInfo product)
    {
        var template = CreateEntry(name, product);
        foreach (var definition in GetEditableDefinitions(product))
        {
            template.ParameterValues[definition.Name] = definition.DefaultValue;
            template.MarkedForSyncStates[definition.Name] = false;
        }

        return template;
    }

    /// <summary>Editor rows for a template: its values (defaults where it has none) and marks.</summary>
    public static IReadOnlyList<DeviceParameter> CreateEditableParameters(DeviceTemplateEntry template, ProductInfo product)
    {
        return GetEditableDefinitions(product).Select(definition =>
        {
            var parameter = new DeviceParameter { Definition = definition };
            parameter.ApplyReadValue(template.ParameterValues.TryGetValue(definition.Name, out var value) ? value : definition.DefaultValue, false);
            parameter.IsMarkedForSync = IsMarked(template, definition.Name);
            return parameter;
        }).ToList();
    }

    /// <summary>Takes the values and marks of edited rows into the template.</summary>
    public static void UpdateFrom(DeviceTemplateEntry template, IEnumerable<DeviceParameter> parameters)
    {
        foreach (var parameter in parameters)
        {
            template.ParameterValues[parameter.Definition.Name] = parameter.Value;
            template.MarkedForSyncStates[parameter.Definition.Name] = parameter.IsMarkedForSync;
        }
    }

    /// <summary>The RDM-writable parameters the template marks, in the product's order.</summary>
    public static IReadOnlyList<DeviceParameterDefinition> GetDefinitionsToWrite(DeviceTemplateEntry template, ProductInfo product)
    {
        return GetEditableDefinitions(product)
            .Where(definition => definition.RdmType == RdmParameterType.Editable
                && IsMarked(template, definition.Name)
                && template.ParameterValues.ContainsKey(definition.Name))
            .ToList();
    }

    /// <summary>
    /// The parameters a template can carry: the editable RDM parameters and the NFC-configurable
    /// ones, each name once, without the DMX start address.
    /// </summary>
    public static IReadOnlyList<DeviceParameterDefinition> GetEditableDefinitions(ProductInfo product)
    {
        return product.RdmParameters.Where(definition => definition.RdmType == RdmParameterType.Editable)
            .Concat(product.ConfigurableParameters)
            .DistinctBy(definition => definition.Name)
            .Where(definition => definition.Name != WellKnownParameters.DmxStartAddress)
            .ToList();
    }

    public static string GetDeviceKey(ProductInfo product) => AutoUpdateService.GetDeviceKey(product);

    /// <summary>"Stage 1/2" gives "Stage 1_2.ctl".</summary>
    public static string GetFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return (cleaned.Length == 0 ? "template" : cleaned) + ".ctl";
    }

    /// <summary>The catalogue products that have parameters a template can carry.</summary>
    public static IReadOnlyList<ProductInfo> GetTemplateProducts()
        => ProductInfoService.Instance.Products.Where(product => GetEditableDefinitions(product).Count > 0).ToList();

    /// <summary>Writes the template's marked values over RDM; true when the device took every one.</summary>
    public static async Task<bool> WriteToDeviceAsync(RdmUid uid, DeviceTemplateEntry template, ProductInfo product)
    {
        var success = true;
        foreach (var definition in GetDefinitionsToWrite(template, product))
        {
            var valueSize = definition.DataType == DeviceParameterDataType.UInt16 ? 2 : 1;
            if (!await ArtNetService.Instance.SetParameterValueAsync(uid, definition.Pid, valueSize, template.ParameterValues[definition.Name]).ConfigureAwait(false))
            {
                LogService.Instance.Warning(LogSource, $"Device {uid} did not take {definition.Name} of template '{template.Name}'.");
                success = false;
            }
        }

        return success;
    }

    private static DeviceTemplateEntry CreateEntry(string name, ProductInfo product) => new()
    {
        Name = name,
        DeviceKey = GetDeviceKey(product),
        DeviceName = product.DisplayName
    };

    private static bool IsFor(DeviceTemplateEntry template, ProductInfo product)
        => string.Equals(template.DeviceKey, GetDeviceKey(product), StringComparison.OrdinalIgnoreCase);

    private static bool IsMarked(DeviceTemplateEntry template, string name)
        => template.MarkedForSyncStates.TryGetValue(name, out var marked) && marked;
}
