/*
 * Turns a small Markdown-like text into a lazy sequence of Avalonia text controls, one for each
 * non-blank line. Each trimmed line is classified by its leading or trailing characters as a
 * title, heading, bullet, lead-in label or paragraph, its escapes are removed, and a block builder
 * styles it. Fonts and brushes come from application resources, with a default when a key is
 * missing. Only the first block emitted gets no top margin, so the output starts flush. Controls
 * are created only as the caller enumerates the sequence.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
using System.Text;

namespace LanteTra.Utilities
{
    public static class MarkdownConverter
    {
        public static IEnumerable<Control> ConvertMarkdown(string? markdown, double baseFontSize = 14)
        {
            // Null, empty or whitespace-only input produces no controls at all.
            if (string.IsNullOrWhiteSpace(markdown))
            {
                yield break;
            }

            // Normalizes CRLF and lone CR so that one split on '\n' works; "a\r\nb\rc" yields
            // three lines.
            string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            bool isFirstBlock = true;
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                // Blank lines emit nothing and skip the isFirstBlock update below.
                if (line.Length == 0) continue;

                // Headings. Longest prefix first so "###" does not fall into the "##" branch.
                if (line.StartsWith("###"))
                {
                    // With the default base size of 14, "###" gives 15, "##" gives 17 and "#"
                    // gives 18. A "####x" line falls into this branch with the text "#x".
                    yield return CreateHeading(Unescape(line.Substring(3).Trim()), baseFontSize + 1, "Helvetica97BlackCondensed", isFirstBlock);
                }
                else if (line.StartsWith("##"))
                {
                    yield return CreateHeading(Unescape(line.Substring(2).Trim()), baseFontSize + 3, "Helvetica97BlackCondensed", isFirstBlock);
                }
                else if (line.StartsWith("#"))
                {
                    yield return CreateTitle(Unescape(line.Substring(1).Trim()), baseFontSize + 4, isFirstBlock);
                }
                // Bullets.
                else if (line.StartsWith("*") || line.StartsWith("-"))
                {
                    // Any line starting with either character becomes a bullet with only that one
                    // character removed.
                    yield return CreateBulletPoint(Unescape(line.Substring(1).Trim()), baseFontSize);
                }
                // Lead-in lines such as "OPERATION TIMING:" or "RESULTS:" become section labels.
                else if (line.EndsWith(":"))
                {
                    yield return CreateLeadIn(Unescape(line), baseFontSize);
                }
                // Plain paragraph text.
                else
                {
                    yield return new SelectableTextBlock
                    {
                        Text = Unescape(line),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = baseFontSize,
                        FontFamily = GetFontFamily("Helvetica47LightCondensed"),
                        Foreground = GetBrush("6_1_WHITE"),
                        Margin = new Thickness(0, 2, 0, 2)
                    };
                }

                // Reached after every emitted block, so only the first non-blank line counts as
                // first.
                isFirstBlock = false;
            }
        }

        // =======================================================================
        // Block builders
        // =======================================================================

        private static Control CreateTitle(string text, double fontSize, bool isFirstBlock)
            => new SelectableTextBlock
            {
                Text         = text,
                FontSize     = fontSize,
                FontFamily   = GetFontFamily("Helvetica97BlackCondensed"),
                Foreground   = GetBrush("1_1_Primary"),
                Margin       = new Thickness(0, isFirstBlock ? 0 : 18, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };

        private static SelectableTextBlock CreateHeading(string text, double fontSize, string fontFamilyKey, bool isFirstBlock)
            => new()
            {
                Text         = text,
                FontSize     = fontSize,
                FontFamily   = GetFontFamily(fontFamilyKey),
                Foreground   = GetBrush("6_1_WHITE"),
                Margin       = new Thickness(0, isFirstBlock ? 0 : 10, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };

        private static SelectableTextBlock CreateLeadIn(string text, double baseFontSize)
            => new()
            {
                Text         = text,
                FontSize     = baseFontSize,
                FontFamily   = GetFontFamily("Helvetica57Condensed"),
                Foreground   = GetBrush("6_1_WHITE"),
                Margin       = new Thickness(0, 8, 0, 2),
                TextWrapping = TextWrapping.Wrap
            };

        private static Control CreateBulletPoint(string text, double baseFontSize)
        {
            var fontFamily = GetFontFamily("Helvetica47LightCondensed");
            // The Auto column is sized to the dot and the star column takes the remaining width,
            // so wrapped text stays aligned with its own first line, not under the dot.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin            = new Thickness(8, 1, 0, 1)
            };

            var dotText = new SelectableTextBlock
            {
                Text              = "•",
                FontFamily        = fontFamily,
                Foreground        = GetBrush("1_1_Primary"),
                FontSize          = baseFontSize,
                Margin            = new Thickness(0, 0, 8, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
            };

            var textBlockContent = new SelectableTextBlock
            {
                Text         = text,
                FontFamily   = fontFamily,
                Foreground   = GetBrush("6_1_WHITE"),
                FontSize     = baseFontSize,
                TextWrapping = TextWrapping.Wrap
            };
            // The dot keeps the default column 0.
            Grid.SetColumn(textBlockContent, 1);

            grid.Children.Add(dotText);
            grid.Children.Add(textBlockContent);

            return grid;
        }

        // =======================================================================
        // Escape handling
        // =======================================================================

        /// <summary>
        /// Removes the backslashes that escape punctuation ("\:", "\-", "\*").
        /// Backslash-letter or backslash-digit sequences (Windows paths) survive unchanged.
        /// </summary>
        private static string Unescape(string text)
        {
            // Fast path. Nearly every call has no backslash and no allocation.
            if (!text.Contains('\\'))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Example: "a\-b" becomes "a-b", while "C:\Temp" is kept because 'T' is a letter;
                // a trailing backslash has no next character and is kept.
                if (c == '\\' && i + 1 < text.Length && !char.IsLetterOrDigit(text[i + 1]))
                {
                    // After the increment, the append below copies the guarded punctuation, so
                    // "\\" becomes a single backslash.
                    i++; // consume the escape backslash, keep the punctuation it guarded
                }
                sb.Append(text[i]);
            }

            return sb.ToString();
        }

        // =======================================================================
        // Resource access
        // =======================================================================

        private static FontFamily GetFontFamily(string resourceKey)
        {
            // With no current application, a missing key or a resource of another type,
            // FontFamily.Default is used.
            if (Application.Current != null &&
                Application.Current.TryFindResource(resourceKey, out var resource))
            {
                if (resource is FontFamily ff) return ff;
            }
            return FontFamily.Default;
        }

        private static IBrush GetBrush(string resourceKey)
        {
            if (Application.Current != null &&
                Application.Current.TryFindResource(resourceKey, out var resource))
            {
                if (resource is IBrush br) return br;
            }
            // White is the fallback for a missing key or a resource that is not a brush.
            return Brushes.White;
        }
    }
}
