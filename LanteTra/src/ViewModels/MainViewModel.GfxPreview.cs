/*
 * Wraps one asset for preview, eagerly decoding it as a bitmap from its asset URI unless its name
 * marks it as SVG.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;

namespace LanteTra.ViewModels
{
#pragma warning disable IDE0072
    public sealed class GfxAssetItem
    {
        public GfxAssetItem(string name, string assetPath, Uri uri)
        {
            Name = name;
            AssetPath = assetPath;
            // Case-insensitive, so a name ending in .SVG also skips bitmap loading.
            IsSvg = name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);

            if (!IsSvg)
            {
                try
                {
                    using var assetStream = AssetLoader.Open(uri);
                    Bitmap = new Bitmap(assetStream);
                }
                catch (Exception)
                {
                    // Any load or decode failure leaves no bitmap rather than failing
                    // construction.
                    Bitmap = null;
                }
            }
        }

        public string Name { get; }
        public string AssetPath { get; }
        public bool IsSvg { get; }
        public bool IsBitmap => !IsSvg && Bitmap != null;
        public Bitmap? Bitmap { get; }
    }
#pragma warning restore IDE0072
}
