/*
 * Builds a centered horizontal header holding two text blocks, a title and a count, whose text
 * comes from bindings resolved against the data context they inherit once placed in the view.
 */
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
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6D,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var titleText = new TextBlock();
        header.Children.Add(titleText);
        // The path "ViewModel" is read from the inherited data context, not from this view.
        titleText.Bind(TextBlock.TextProperty, new Binding("ViewModel"));

        var countText = new TextBlock();
        header.Children.Add(countText);
        // The "count" class lets styles target the count apart from the title.
        countText.Classes.Add("count");
        countText.Bind(TextBlock.TextProperty, new Binding("FilteredSets.Count"));

        return header;
    }
}
