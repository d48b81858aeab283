/*
 * Static factories that build small Avalonia text controls in code, binding them to the current
 * data context instead of using XAML. Each factory returns a new control whose bindings resolve
 * against whatever data context that control later gets. The bindings read the named properties
 * Label, Value, Unit or Text, or the data context itself. Style classes are attached so appearance
 * comes from styles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace LanteTra.Views
{
    public partial class IpTesterPresetEditorView : UserControl
    {
        /// <summary>
        /// The factories keep no state, so each call yields a separate control tree that is not
        /// shared between items.
        /// </summary>
        private static class ItemTemplates
        {
            // Tile showing a caption above a value and its unit.
            public static Control BuildTileValue()
            {
                var border = new Border();
                border.Classes.Add("tile-value");

                // Puts 2 units of space between the caption and the value row.
                var panel = new StackPanel { Spacing = 2d };
                border.Child = panel;

                var caption = new TextBlock();
                caption.Classes.Add("text-caption");
                caption.FontSize = 12d;
                caption.Bind(TextBlock.TextProperty, new Binding("Label"));
                // A long label is cut with an ellipsis rather than widening the tile.
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                panel.Children.Add(caption);

                // A horizontal row keeps the unit directly beside the value.
                var valueRow = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(valueRow);

                var value = new TextBlock();
                value.Classes.Add("text-value");
                value.Bind(TextBlock.TextProperty, new Binding("Value"));
                valueRow.Children.Add(value);

                var unit = new TextBlock();
                unit.Classes.Add("text-unit");
                unit.Bind(TextBlock.TextProperty, new Binding("Unit"));
                valueRow.Children.Add(unit);

                return border;
            }

            /// <summary>
            /// Binds the same Label property as the tile caption and trims it the same way.
            /// </summary>
            public static Control BuildTrimmedText()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Label"));
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                return text;
            }

            public static Control BuildText()
            {
                var text = new TextBlock();
                // Reads a property named Text, not Label, so the data context needs that member.
                text.Bind(TextBlock.TextProperty, new Binding("Text"));
                return text;
            }

            public static Control BuildBannerText()
            {
                var text = new TextBlock();
                text.Classes.Add("banner-text");
                text.Margin = new Thickness(0d, 2d, 0d, 2d);
                // An empty Binding targets the data context object itself, so the item shown is
                // the value displayed.
                text.Bind(TextBlock.TextProperty, new Binding());
                return text;
            }

            public static Control BuildErrorText()
            {
                var text = new TextBlock();
                text.Classes.Add("text-error");
                text.Margin = new Thickness(0d, 1d, 0d, 1d);
                // Binds to the whole data context like the banner, with 1 unit of vertical margin
                // instead of 2.
                text.Bind(TextBlock.TextProperty, new Binding());
                return text;
            }
        }
    }
}
