/*
 * Builds the IP-Tester control panel in code as a vertical stack: header, error banner, parameter
 * groups and help banner, in that order, 16 units apart. Every changing text and visibility comes
 * from bindings to the view's data context, named by property strings. These paths are resolved at
 * run time, so renaming a view-model property breaks the link without any compile error. Each call
 * creates a fresh control tree and keeps no state between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using LanteTra.ViewModels;

namespace LanteTra.Views;

/// <summary>
/// IP-Tester control surface: status chips, banners and parameter groups.
/// </summary>
public partial class IpTesterControlView : ViewBase<IpTesterControlViewModel>
{
    private Control BuildControlPanel()
    {
        var root = new StackPanel { Spacing = 16 };

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildErrorBanner());
        root.Children.Add(BuildParameterGroups());
        root.Children.Add(BuildHelpBanner());

        return root;
    }

    private Control BuildHeader()
    {
        // The star column takes all remaining width for the title, which pushes both chips to the
        // right edge at their natural widths.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };

        var title = new TextBlock { Classes = { "text-title" } };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        // The geometry spans x 0 to 11 and y 1 to 9, so the 11 by 10 box holds the whole check
        // mark stroke.
        var checkMark = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 0,5 L 4,9 L 11,1"),
            Stroke = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF7BD957)),
            StrokeThickness = 2,
            Width = 11,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var releasedChip = new Border
        {
            Classes = { "chip", "chip-ok" },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    checkMark,
                    new TextBlock { Text = "LUMARIS" },
                },
            },
        };
        // The chip shows only while IsReleased is true, so the status chip in column 2 can appear
        // alone.
        releasedChip.Bind(Visual.IsVisibleProperty, new Binding("IsReleased"));
        ToolTip.SetTip(releasedChip, "Released by LUMARIS, the IP-Tester holds exactly the released values.");
        Grid.SetColumn(releasedChip, 1);
        header.Children.Add(releasedChip);

        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        var statusChip = new Border
        {
            Classes = { "chip" },
            Child = statusText,
        };
        Grid.SetColumn(statusChip, 2);
        header.Children.Add(statusChip);

        return header;
    }

    private Control BuildErrorBanner()
    {
        // No Data is set here, so this path draws nothing unless its style class supplies the
        // geometry.
        var icon = new Avalonia.Controls.Shapes.Path { Classes = { "banner-icon-danger" } };
        Grid.SetColumn(icon, 0);

        var errorTitle = new TextBlock { Classes = { "banner-title" } };
        errorTitle.Bind(TextBlock.TextProperty, new Binding("ErrorTitle"));

        var errorText = new TextBlock { Classes = { "banner-text" } };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));

        var texts = new StackPanel
        {
            Spacing = 4,
            Children = { errorTitle, errorText },
        };
        Grid.SetColumn(texts, 1);

        var banner = new Border
        {
            Classes = { "banner", "banner-danger" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12,
                Children = { icon, texts },
            },
        };
        // The whole banner is hidden unless HasError is true. Title and message bind separately,
        // so either can be empty while the banner shows.
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

        return banner;
    }

    private Control BuildParameterGroups()
    {
        // One item is generated per element of ParameterGroups. A null or empty source shows no
        // groups but leaves the other sections in place.
        var groups = new ItemsControl
        {
            ItemsPanel = GroupsPanelTemplate,
            ItemTemplate = GroupTemplate,
        };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("ParameterGroups"));

        return groups;
    }

    private Control BuildHelpBanner()
    {
        // The SVG is loaded from an application resource through an avares URI. The Css string
        // recolours only elements carrying the class main.
        var infoIcon = new Image
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Top,
            Source = new SvgImage
            {
                Source = (SvgSource?)new SvgSourceTypeConverter().ConvertFrom("avares://LanteTra/Assets/Gfx/_Icon_Info.svg"),
                Css = ".main { fill: #DECE68; }",
            },
        };
        Grid.SetColumn(infoIcon, 0);

        var helpText = new TextBlock { Classes = { "banner-text" } };
        // The nested path reads Text from the Help object, so the text stays empty while Help is
        // null.
        helpText.Bind(TextBlock.TextProperty, new Binding("Help.Text"));

        var texts = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Classes = { "banner-title" }, Text = "BEFORE YOU START" },
                helpText,
            },
        };
        Grid.SetColumn(texts, 1);

        var banner = new Border
        {
            Classes = { "banner", "banner-help" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12,
                Children = { infoIcon, texts },
            },
        };
        // ShowHelp is independent of HasError, so the error and help banners can both be visible
        // at once.
        banner.Bind(Visual.IsVisibleProperty, new Binding("ShowHelp"));

        return banner;
    }
}
