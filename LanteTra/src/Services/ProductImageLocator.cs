using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LanteTra.Services;

/// <summary>
/// Finds a product picture among the app's assets: Assets/Products/&lt;article number&gt;.png, else
/// Assets/Products/&lt;MMMMDDDD&gt;.png named after the first eight hex digits of the RDM UID
/// (manufacturer and model). Results, including misses, are cached.
/// </summary>
public static class ProductImageLocator
{
    private static readonly ConcurrentDictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Bitmap? GetImage(string? articleNumber, string? rdmUid)
        => Load(articleNumber?.Trim()) ?? GetImageByRdmUid(rdmUid);

    /// <summary>Takes any UID text ("08A4:01340101", "08A4:0134", "08a4-0134").</summary>
    public static Bitmap? GetImageByRdmUid(string? uidText)
    {
        var digits = (uidText ?? string.Empty).Replace(":", string.Empty).Replace("-", string.Empty);
        return digits.Length < 8 ? null : Load(digits[..8].ToUpperInvariant());
    }

    private static Bitmap? Load(string? name)
    {
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        return Cache.GetOrAdd(name, key =>
        {
            try
            {
                var uri = new Uri($"avares://LanteTra/Assets/Products/{Uri.EscapeDataString(key)}.png");
                if (!AssetLoader.Exists(uri))
                {
                    return null;
                }

                using var stream = AssetLoader.Open(uri);
                return new Bitmap(stream);
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning("ProductImage", $"Product image '{key}' could not be loaded: {ex.Message}");
                return null;
            }
        });
    }
}
