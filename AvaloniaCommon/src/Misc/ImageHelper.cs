/*
 * Turns asset URIs and named icon-set entries into Avalonia images, choosing an SVG or bitmap
 * loader from the URI path's extension.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using Core.Avalonia;

namespace AvaloniaCommon.Misc
{
    public class ImageHelper
    {
        public static IImage LoadFromResource(Uri uri)
        {
            // Checks AbsolutePath, so a query string does not hide the extension, and "Icon.SVG"
            // also counts as SVG.
            if (uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                using var stream = AssetLoader.Open(uri);
                var svgSource = SvgSource.LoadFromStream(stream);

                return new SvgImage { Source = svgSource };
            }

            return new Bitmap(AssetLoader.Open(uri));
        }

        public static IImage Get(string iconSet, string name)
        {
            // Resolves the named IconSet resource, then indexes it by icon name.
            var set = AvaloniaResources.Get<IconSet>(iconSet);
            return set[name];
        }
    }
}
