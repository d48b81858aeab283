using LanteTra.Models.IpTester;

namespace LanteTra.ViewModels;

/// <summary>
/// One selectable entry in the product dropdown. Separate from
/// <see cref="IpTesterPresetInfo"/> so the combo box can show a placeholder
/// such as "No product" without leaking that text into the test logic.
/// </summary>
public sealed record IpTesterProductOption(IpTesterPresetInfo? Product)
{
    /// <summary>
    /// When there is no product, this shows placeholder text instead of reading Product, which
    /// would be null.
    /// </summary>
    public string Label => Product is null
        ? "No product"
        : $"{Product.Name}  ·  {Product.ArticleNumber}";
}
