using LanteTra.ViewModels;

using System;

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace LanteTra.Views;

public partial class IpTesterPresetsView : ViewBase<IpTesterPresetsViewModel>
{
    private static Control BuildPresetsHeader(IServiceProvider serviceProvider)
    {
        var parent0 = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6D,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var parent4 = new TextBlock();
        parent0.Children.Add(parent4);
        // Binding paths resolve against the DataContext the header inherits once it is added to
        // the tree.
        parent4.Bind(TextBlock.TextProperty, new Binding("ViewModel"));

        var parent8 = new TextBlock();
        parent0.Children.Add(parent8);
        // The "count" class lets styles target this text block and not the label.
        parent8.Classes.Add("count");
        parent8.Bind(TextBlock.TextProperty, new Binding("FilteredSets.Count"));

        return parent0;
    }
}
