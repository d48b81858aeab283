/*
 * Builds, in code, the visual tree for one device group: a header row holding an expand toggle and
 * the group name, above a list of the group's devices. Each element binds to properties of the
 * data context it inherits, so the tree works for any object exposing IsExpanded, CanExpand, Name
 * and Devices. Device rows come from CreateDeviceItemContent, called through the list's item
 * template.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaDialogs.Views;
using LanteTra.Models;
using LanteTra.ViewModels;
using RdmInterface;
using WebSocketsSharp;

namespace LanteTra.Views;

public partial class DevicesView : ViewBase<DevicesViewModel>
{
    /// <summary>
    /// Each call returns a new tree, so groups never share controls.
    /// </summary>
    private static Control CreateDeviceGroupContent()
    {
        var root = new StackPanel();

        var header = new Border
        {
            Padding = new Thickness(8, 2, 0, 2),
            Margin = new Thickness(0, 8, 0, 4)
        };
        root.Children.Add(header);

        var headerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6
        };
        header.Child = headerPanel;

        var expander = new ToggleButton
        {
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        expander.Classes.Add("button-node-expander");
        // IsChecked binds two-way by default, so clicking the toggle writes IsExpanded back, which
        // swaps the arrows and shows or hides the device list.
        expander.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded"));
        expander.Bind(InputElement.IsEnabledProperty, new Binding("CanExpand"));
        headerPanel.Children.Add(expander);

        var arrowPanel = new Panel();
        expander.Content = arrowPanel;

        var expandedArrow = new TextBlock { Text = "▼" };
        expandedArrow.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        arrowPanel.Children.Add(expandedArrow);

        var collapsedArrow = new TextBlock { Text = "▶" };
        // The "!" negates the bound value, so exactly one arrow is visible at a time.
        collapsedArrow.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        arrowPanel.Children.Add(collapsedArrow);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Classes.Add("text-node-name");
        headerPanel.Children.Add(nameText);

        // The template ignores its arguments; each row binds through the data context the
        // ItemsControl gives it.
        var deviceList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RdmDeviceItemViewModel>((_, _) => CreateDeviceItemContent())
        };
        deviceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));
        deviceList.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        root.Children.Add(deviceList);

        return root;
    }
}
