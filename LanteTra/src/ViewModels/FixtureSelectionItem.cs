using Avalonia.Media.Imaging;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.ViewModels;

/// <summary>One model of the configuration catalog in the fixture selection list.</summary>
public sealed record FixtureSelectionItem(ProductInfo Product)
{
    /// <summary>
    /// These members just forward to Product so the list can bind to them directly.
    /// </summary>
    public string DisplayName => Product.DisplayName;

    public string ArticleNumber => Product.ArticleNumber;

    public Bitmap? Image => Product.Image;
}
