using CalraNo.telrebex.RDM;

namespace LanteTra.Services;

/// <summary>
/// Names devices the product catalogue does not know after their article in the firmware
/// catalogue already loaded (memory or disk cache), keyed by manufacturer and model.
/// </summary>
public sealed class RdmProductNameService
{
    public static RdmProductNameService Instance { get; } = new();

    private RdmProductNameService()
    {
    }

    /// <summary>Takes the six UID bytes; null when no article is known for the model.</summary>
    public string? FindName(byte[] uid)
    {
        if (uid.Length < RdmUid.Size)
        {
            return null;
        }

        var name = FirmwareCatalogService.Instance.FindCachedArticle(RdmUid.Parse(uid))?.ArticleShortDescription?.Trim();
        return string.IsNullOrEmpty(name) ? null : name;
    }
}
