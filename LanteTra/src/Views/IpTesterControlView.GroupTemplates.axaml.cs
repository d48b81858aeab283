/*
 * Builds, in code rather than markup, the Avalonia templates that render groups of value tiles for
 * the IP tester view. A stack panel lists the groups. Each group shows a header with a coloured
 * marker and a title, followed by a single row of tiles. Each tile shows a caption and a value
 * with its unit. Every template ignores its data argument, so all bindings resolve against the
 * DataContext that the items control assigns to each generated element.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using LanteTra.Controls;
using LanteTra.ViewModels;

namespace LanteTra.Views;

public partial class IpTesterControlView : ViewBase<IpTesterControlViewModel>
{
    private static readonly FuncTemplate<Panel> GroupsPanelTemplate = new FuncTemplate<Panel>(() =>
    {
        var panel = new StackPanel();
        // Spacing is set at template priority instead of as a local value, so a local value set
        // later on the panel still overrides it.
        panel.SetValue(StackPanel.SpacingProperty, 14d, BindingPriority.Template);
        return panel;
    });

    private static readonly FuncTemplate<Panel> TilesPanelTemplate = new FuncTemplate<Panel>(() =>
    {
        var grid = new UniformGrid();
        // With Rows fixed at 1, UniformGrid derives the column count from the number of tiles. For
        // example, four values give four equal-width columns on one row.
        grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        return grid;
    });

    /// <summary>
    /// Bound by property name, so any group object exposing Accent, Title and Values works.
    /// </summary>
    private static readonly IDataTemplate GroupTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var marker = new Border { Classes = { "marker-group" } };
        marker.Bind(Border.BackgroundProperty, new Binding("Accent"));

        var title = new TextBlock { Classes = { "text-group" } };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        header.Children.Add(marker);
        header.Children.Add(title);

        // TileTemplate is declared further down but is only read when this lambda runs. By then
        // every static initializer has completed, so the field is not null.
        var tiles = new ItemsControl
        {
            Margin = new Thickness(0, 0, -8, 0),
            ItemsPanel = TilesPanelTemplate,
            ItemTemplate = TileTemplate,
        };
        tiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));

        var group = new StackPanel { Spacing = 8 };
        group.Children.Add(header);
        group.Children.Add(tiles);
        return group;
    });

    /// <summary>
    /// The Label, Value and Unit bindings resolve against the tile's DataContext.
    /// </summary>
    private static readonly IDataTemplate TileTemplate = new FuncDataTemplate<IpTesterValueTile>((_, _) =>
    {
        var caption = new TextBlock
        {
            Classes = { "text-caption" },
            FontSize = 12,
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));

        var value = new TextBlock { Classes = { "text-value" } };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));

        var unit = new TextBlock { Classes = { "text-unit" } };
        unit.Bind(TextBlock.TextProperty, new Binding("Unit"));

        var valueRow = new StackPanel { Orientation = Orientation.Horizontal };
        valueRow.Children.Add(value);
        valueRow.Children.Add(unit);

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(caption);
        content.Children.Add(valueRow);

        return new Border
        {
            Classes = { "tile-value" },
            Child = content,
        };
    });

    /// <summary>
    /// Accepts any object and shows its Name property as plain text.
    /// </summary>
    private static readonly IDataTemplate ItemTextTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    });
}
