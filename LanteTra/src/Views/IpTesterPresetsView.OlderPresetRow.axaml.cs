/*
 * Builds one preset row in code instead of markup: a four-column grid holding a selection
 * checkbox, an index, a name-and-description stack and an origin badge. Every value comes from a
 * binding with a relative path, so the row shows data only once its DataContext supplies
 * IsSelected and a Preset object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using LanteTra.ViewModels;
using Dialogs.Avalonia;
using System;

namespace LanteTra.Views;

public partial class IpTesterPresetsView : ViewBase<IpTesterPresetsViewModel>
{
    private static Control BuildPresetRow()
    {
        // Columns are Auto for the checkbox, a fixed 36 for the index, star so the text stack
        // takes the leftover width, and Auto for the badge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,36,*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(16, 4, 16, 4),
            MinHeight = 36
        };

        var selectBox = new CheckBox();
        row.Children.Add(selectBox);
        Grid.SetColumn(selectBox, 0);
        selectBox.Classes.Add("check");
        selectBox.Classes.Add("check-bare");
        // TwoWay means a click writes IsSelected back to the row's data context, not only reads
        // it.
        selectBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected", BindingMode.TwoWay));

        var indexText = new TextBlock();
        row.Children.Add(indexText);
        Grid.SetColumn(indexText, 1);
        indexText.Classes.Add("table-cell");
        indexText.Classes.Add("table-cell-index");
        indexText.Bind(TextBlock.TextProperty, new Binding("Preset.Index"));

        var textPanel = new StackPanel();
        row.Children.Add(textPanel);
        Grid.SetColumn(textPanel, 2);
        textPanel.VerticalAlignment = VerticalAlignment.Center;

        var nameText = new TextBlock();
        textPanel.Children.Add(nameText);
        nameText.Classes.Add("table-cell");
        nameText.Classes.Add("table-cell-first");
        nameText.Bind(TextBlock.TextProperty, new Binding("Preset.Name"));

        var detailText = new TextBlock();
        textPanel.Children.Add(detailText);
        detailText.Classes.Add("text-row-detail");
        detailText.Bind(TextBlock.TextProperty, new Binding("Preset.Description"));

        var originBadge = new Border();
        row.Children.Add(originBadge);
        Grid.SetColumn(originBadge, 3);
        originBadge.MinWidth = 76;
        originBadge.Classes.Add("badge-origin");
        // Each class is present only while its flag is true, so both "official" and "modified" can
        // be on together.
        originBadge.BindClass("official", new Binding("Preset.IsOfficial"), null);
        originBadge.BindClass("modified", new Binding("Preset.IsModified"), null);

        var originText = new TextBlock();
        originBadge.Child = originText;
        originText.Bind(TextBlock.TextProperty, new Binding("Preset.OriginText"));

        return row;
    }
}
