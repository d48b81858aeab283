/*
 * Builds a port-node view in code: a selectable header row with an expander, the port name and a
 * refresh button, followed by the port's device list. Every binding resolves against the port
 * node's DataContext, using IsSelected, IsExpanded, HasDevices, DisplayName, IsRefreshing,
 * RefreshCommand and Devices. A press on the header row goes through MainWindow's row selection
 * and, if that succeeds, switches to the Ports tab.
 */
using System;
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using LanteTra.Models;
using LanteTra.ViewModels;

namespace LanteTra.Views
{
    public partial class DevicesView : ViewBase<DevicesViewModel>
    {
        private void OnNodeRowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a press that MainWindow accepts as a row selection switches tabs.
            if (!MainWindow.TrySelectDeviceListRow(sender, e))
                return;

            MainWindow.Shared.NavigateTab(this.PortsTabItem);
        }

        // Port node: a header row with expander, name and refresh button, followed by its device list.
        private Control BuildPortNodeView()
        {
            var root = new StackPanel();

            var row = new Border
            {
                Padding = new Thickness(16, 1, 4, 1),
                Margin = new Thickness(0, 4, 0, 1),
            };
            row.Classes.Add("row");
            // The row-selected style class follows the node's IsSelected flag.
            row.BindClass("row-selected", new Binding("IsSelected"), null);
            // Because handled events are not requested, presses that a child button marks as
            // handled do not select the row.
            row.AddHandler(InputElement.PointerPressedEvent, OnNodeRowPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            root.Children.Add(row);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(new GridLength(1, GridUnitType.Star)) },
            };
            row.Child = grid;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 6,
            };
            Grid.SetColumn(header, 0);
            grid.Children.Add(header);

            var expander = new ToggleButton
            {
                Padding = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            expander.Classes.Add("button-node-expander");
            expander.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded"));
            // Nodes without devices cannot be expanded.
            expander.Bind(InputElement.IsEnabledProperty, new Binding("HasDevices"));

            var expanderGlyphs = new Panel();
            var expandedGlyph = new TextBlock { Text = "▼" };
            // Both glyphs share one Panel cell. The IsExpanded binding and its negation keep
            // exactly one of them visible.
            expandedGlyph.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            expanderGlyphs.Children.Add(expandedGlyph);
            var collapsedGlyph = new TextBlock { Text = "▶" };
            collapsedGlyph.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
            expanderGlyphs.Children.Add(collapsedGlyph);
            expander.Content = expanderGlyphs;
            header.Children.Add(expander);

            var nameText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.Classes.Add("text-node-name");
            header.Children.Add(nameText);

            var refreshButton = new Button
            {
                Padding = new Thickness(6, 0, 6, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Disabled while a refresh is running, so a second refresh cannot start mid-way.
            refreshButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsRefreshing"));
            ToolTip.SetTip(refreshButton, "Refresh the devices on this port");
            refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
            refreshButton.Content = new Image
            {
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform,
                Source = new SvgImage
                {
                    Source = SvgSource.Load("/Assets/Gfx/_Icon_Update_PC.svg", new Uri("avares://LanteTra/")),
                    Css = ".main { fill: #FFFFFF; }",
                },
            };
            header.Children.Add(refreshButton);

            var deviceList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<RdmDeviceItemViewModel>((item, _) => BuildDeviceItemView()),
            };
            deviceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));
            // The device list appears only while the node is expanded, matching the expander's
            // toggle state.
            deviceList.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            root.Children.Add(deviceList);

            return root;
        }
    }
}
