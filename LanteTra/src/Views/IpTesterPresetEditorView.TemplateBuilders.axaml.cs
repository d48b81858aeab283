/*
 * Builds the preset editor's template controls in code rather than in markup. It covers a
 * three-column comparison row, a spaced vertical panel for groups, and a tile group whose header
 * binds Accent and Title. The tile group's ItemsControl lays out Values in a single-row
 * UniformGrid, with each item built by ItemTemplates.BuildTileValue. Every binding resolves
 * against the DataContext the template host assigns, so the bound property names must exist on the
 * item objects.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using AvaloniaDialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DialogHostAvalonia;
using LanteTra.ViewModels;

namespace LanteTra.Views
{
public partial class IpTesterPresetEditorView : UserControl
{
    private static partial class TemplateBuilders
    {
        // A comparison row: label, value in the app and value on the IP-Tester.
        public static Control BuildDiffRow()
        {
            // The "2*,*,*" split gives the label half of the free width and each value a quarter;
            // at 400 px, the two 10 px gaps leave 380, split 190/95/95.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,*,*"),
                ColumnSpacing = 10d,
                Margin = new Thickness(0d, 2d, 0d, 2d)
            };

            grid.Children.Add(CreateDiffCell(0, "Label", false));
            // Only the two value cells repeat their text as a tooltip; the label cell passes
            // false.
            grid.Children.Add(CreateDiffCell(1, "AppValue", true));
            grid.Children.Add(CreateDiffCell(2, "DeviceValue", true));

            return grid;
        }

        private static TextBlock CreateDiffCell(int column, string valuePath, bool withToolTip)
        {
            var cell = new TextBlock();
            Grid.SetColumn(cell, column);
            cell.Classes.Add("diff-cell");
            // The "different" class follows IsDifferent on each cell, so styles can mark the whole
            // row when the app and IP-Tester values disagree.
            cell.BindClass("different", new Binding("IsDifferent"), null);
            cell.Bind(TextBlock.TextProperty, new Binding(valuePath));
            if (withToolTip)
            {
                cell.Bind(ToolTip.TipProperty, new Binding(valuePath));
            }
            return cell;
        }

        public static Control BuildGroupsPanel()
        {
            var panel = new StackPanel();
            // Spacing is set at Template priority rather than as a local value, so a local value
            // or style trigger can still replace the 14.
            panel.SetValue(StackPanel.SpacingProperty, 14d, BindingPriority.Template);
            return panel;
        }

        // A group of value tiles with a coloured marker and a title.
        public static Control BuildTileGroup()
        {
            var root = new StackPanel { Spacing = 8d };

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };

            var marker = new Border();
            marker.Classes.Add("marker-group");
            marker.Bind(Border.BackgroundProperty, new Binding("Accent"));
            header.Children.Add(marker);

            var title = new TextBlock();
            title.Classes.Add("text-group");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            header.Children.Add(title);

            root.Children.Add(header);

            var tiles = new ItemsControl();
            tiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));
            tiles.Margin = new Thickness(0d, 0d, -8d, 0d);
            tiles.ItemsPanel = new FuncTemplate<Panel>(BuildTilesPanel);
            // The tile and scope arguments are ignored; each item gets a fresh control that binds
            // through its own DataContext.
            tiles.ItemTemplate = new FuncDataTemplate<IpTesterValueTile>((tile, scope) => ItemTemplates.BuildTileValue());
            root.Children.Add(tiles);

            return root;
        }

        public static Panel BuildTilesPanel()
        {
            var panel = new UniformGrid();
            // With Rows fixed at 1 and Columns left unset, UniformGrid gives every tile an equal
            // column; four tiles each take a quarter of the width.
            panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return panel;
        }
    }
}
}
