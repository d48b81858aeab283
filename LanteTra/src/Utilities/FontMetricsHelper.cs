/*
 * Computes a small vertical shift that makes text in the bundled font look centered, by comparing
 * the middle of the line box with the middle of the cap height. GetOpticalCenterOffset rejects bad
 * sizes and other families, then caches a damped value per family, size, weight, style and
 * stretch. GetRawOffset does the metric arithmetic, and GetCapHeight supplies the cap height from
 * the 'H' glyph, with a fallback. Any failure yields zero.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts.Tables.Cmap;
using LanteTra.Services;
using System;
using System.Collections.Concurrent;

namespace LanteTra.Utilities
{
    public static class FontMetricsHelper
    {
        private const string LogSource = "FontMetricsHelper";
        /// <summary>
        /// Fraction of the raw offset that is applied; a raw 2 px shift becomes 1.1 px.
        /// </summary>
        private const double NudgeStrength = 0.55d;
        private const string BundledFamilyName = "Helvetica Neue LT Pro";

        /// <summary>
        /// Shared across threads; entries are kept for the life of the process, so each distinct
        /// size and style is computed once.
        /// </summary>
        private static readonly ConcurrentDictionary<CacheKey, double> NudgeCache = new();

        /// <summary>
        /// Returns the cached visual centering correction for the bundled font at the
        /// requested size and style; other fonts get no correction.
        /// </summary>
        public static double GetOpticalCenterOffset(FontFamily fontFamily, double fontSize,
            FontWeight weight, FontStyle style, FontStretch stretch)
        {
            // Null family, NaN or non-positive sizes return 0 and are never cached.
            if (fontFamily is null || double.IsNaN(fontSize) || fontSize <= 0d)
            {
                return 0d;
            }

            if (!IsBundledFont(fontFamily))
            {
                return 0d;
            }

            var key = new CacheKey(fontFamily.Name, fontSize, weight, style, stretch);
            // Under concurrent calls GetOrAdd may run Calculate more than once for the same key,
            // but only one result is stored.
            return NudgeCache.GetOrAdd(key, _ => Calculate(
                fontFamily, fontSize, weight, style, stretch));
        }

        public static bool IsBundledFont(FontFamily fontFamily) =>
            fontFamily is not null &&
            string.Equals(fontFamily.Name, BundledFamilyName, StringComparison.OrdinalIgnoreCase);

        public static double GetRawOffset(Typeface typeface, double fontSize)
        {
            try
            {
                if (!FontManager.Current.TryGetGlyphTypeface(typeface, out var gt))
                {
                    return 0d;
                }

                var sm = gt.Metrics;
                if (sm.DesignEmHeight == 0)
                {
                    return 0d;
                }

                // Ascent is negated so it becomes a positive distance above the baseline.
                var scale  = fontSize / sm.DesignEmHeight;
                var ascent   = -sm.Ascent * scale;
                var descent  =  sm.Descent * scale;
                var lineGap  =  sm.LineGap * scale;
                var lineHeight = ascent + descent + lineGap;
                var capHeight  = GetCapHeight(gt) * scale;

                double halfTextCenterFromTop  = lineHeight / 2d;
                double halfCapCenterFromBaseline = capHeight / 2d;
                double baselineFromTop         = ascent;
                double capCenterFromTop        = baselineFromTop - halfCapCenterFromBaseline;

                // Positive result means shifting the text DOWN by this many pixels
                // will make it appear visually centered within its bounding box.
                return halfTextCenterFromTop - capCenterFromTop;
            }
            catch (Exception ex)
            {
                LogService.Instance.Error(LogSource, "Raw optical offset could not be calculated", ex);
                return 0d;
            }
        }

        private static double Calculate(FontFamily fontFamily, double fontSize,
            FontWeight weight, FontStyle style, FontStretch stretch)
        {
            var typeface = new Typeface(fontFamily, style, weight, stretch);
            var raw = GetRawOffset(typeface, fontSize);
            return raw * NudgeStrength;
        }

        private static double GetCapHeight(GlyphTypeface glyphTypeface)
        {
            try
            {
                var map = glyphTypeface.CharacterToGlyphMap;
                // Uses the bounding height of 'H' in design units as the cap height.
                if (map.TryGetGlyph((int)'H', out var h) &&
                    glyphTypeface.TryGetGlyphMetrics(h, out var m) &&
                    m.Height > 0)
                {
                    return m.Height;
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.Debug(LogSource, $"Cap height probe failed: {ex.Message}");
            }

            // Falls back to 72% of the em, so an em of 1000 units gives 720.
            return glyphTypeface.Metrics.DesignEmHeight * 0.72;
        }

        /// <summary>
        /// A record struct gives value equality over all five fields, so equal requests share one
        /// cache entry.
        /// </summary>
        private readonly record struct CacheKey(
            string Family, double FontSize, FontWeight Weight, FontStyle Style, FontStretch Stretch);
    }
}
