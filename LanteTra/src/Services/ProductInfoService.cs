using System.Text.Json;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.Services;

/// <summary>
/// The product catalogue shipped beside the app (Assets/Data/Products.json): the known fixtures
/// with their DMX personalities and configurable parameters.
/// </summary>
public sealed class ProductInfoService
{
    private static readonly string ProductsFile = Path.Combine(AppContext.BaseDirectory, "Assets", "Data", "Products.json");

    public static ProductInfoService Instance { get; } = new();

    private ProductInfoService()
    {
        try
        {
            using var stream = File.OpenRead(ProductsFile);
            Products = JsonSerializer.Deserialize<List<ProductInfo>>(stream) ?? [];
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("ProductInfo", "The product catalogue could not be loaded.", ex);
            Products = [];
        }
    }

    public IReadOnlyList<ProductInfo> Products { get; }

    /// <summary>The product whose UID pattern matches the device's six UID bytes, or null.</summary>
    public ProductInfo? FindByRdmUid(byte[] rdmUid) => Products.FirstOrDefault(product => product.MatchesUid(rdmUid));
}
