using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using LanteTra.ViewModels;

namespace LanteTra.Views;

/// <summary>
/// The preset rows and the filter-option template of IpTesterPresetsView, whose layout is built in code.
/// </summary>
public partial class IpTesterPresetsView : ViewBase<IpTesterPresetsViewModel>
{
    /// <summary>
    /// Builds one preset row: selection toggle, thumbnail, name and detail,
    /// device dot and origin badge.
    /// </summary>
    private static Control BuildPresetRow()
    {
        // Five columns, each filled by one child below: tick box, thumbnail, text, device dot,
        // origin badge. Only the text column is star-sized, so a long name is what gives way when
        // the row narrows.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(16, 4, 16, 4),
        };

        var selectBox = new CheckBox();
        Grid.SetColumn(selectBox, 0);
        selectBox.Classes.Add("check");
        selectBox.Classes.Add("check-bare");
        // TwoWay so that ticking the box writes IsChecked back to the row's data context, not
        // just reads it.
        selectBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        row.Children.Add(selectBox);

        var thumb = new Border();
        Grid.SetColumn(thumb, 1);
        thumb.Classes.Add("thumb");
        var thumbPanel = new Panel();
        thumb.Child = thumbPanel;

        var fallbackIcon = new Avalonia.Svg.Skia.Svg(AssetBaseUri)
        {
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            Opacity = 0.3,
        };
        // The fixture icon is drawn white at 0.3 opacity, so it reads as a faint placeholder.
        Avalonia.Svg.Skia.Svg.SetCss(fallbackIcon, ".main { fill: #FFFFFF; }");
        fallbackIcon.Path = "/Assets/Gfx/Icon_Fixture.svg";
        // The icon shows only while the preset has no thumbnail; the image below sits in the same
        // panel and covers it otherwise.
        fallbackIcon.Bind(Visual.IsVisibleProperty, new Binding("!Record.HasImage"));
        thumbPanel.Children.Add(fallbackIcon);

        var thumbImage = new Image();
        thumbImage.Bind(Image.SourceProperty, new Binding("Record.Image"));
        thumbImage.Stretch = Stretch.Uniform;
        thumbImage.Margin = new Thickness(2, 2, 2, 2);
        // Added after the icon, so the image is drawn on top of it.
        thumbPanel.Children.Add(thumbImage);
        row.Children.Add(thumb);

        var textStack = new StackPanel();
        Grid.SetColumn(textStack, 2);
        textStack.VerticalAlignment = VerticalAlignment.Center;

        var nameText = new TextBlock();
        nameText.Classes.Add("table-cell");
        nameText.Classes.Add("table-cell-first");
        nameText.Bind(TextBlock.TextProperty, new Binding("Record.Name"));
        textStack.Children.Add(nameText);

        var detailText = new TextBlock();
        detailText.Classes.Add("text-row-detail");
        detailText.Bind(TextBlock.TextProperty, new Binding("Record.SubtitleText"));
        textStack.Children.Add(detailText);
        row.Children.Add(textStack);

        var deviceDot = new Ellipse();
        Grid.SetColumn(deviceDot, 3);
        deviceDot.Classes.Add("dot-device");
        // The "differs" class is switched on and off by Record.DeviceDiffers, so styles can recolour the
        // dot.
        deviceDot.BindClass("differs", new Binding("Record.DeviceDiffers"), null);
        // The dot is hidden when there is no device info, and its tooltip with it.
        deviceDot.Bind(Visual.IsVisibleProperty, new Binding("Record.IsOnDevice"));
        deviceDot.Bind(ToolTip.TipProperty, new Binding("Record.DeviceStateText"));
        row.Children.Add(deviceDot);

        var originBadge = new Border();
        Grid.SetColumn(originBadge, 4);
        originBadge.Classes.Add("badge-origin");
        originBadge.BindClass("official", new Binding("Record.IsOfficial"), null);
        // MinWidth keeps badges with short labels the same width, so the column lines up from row
        // to row.
        originBadge.MinWidth = 64;
        var originText = new TextBlock();
        originText.Bind(TextBlock.TextProperty, new Binding("Record.OriginText"));
        originBadge.Child = originText;
        row.Children.Add(originBadge);

        return row;
    }

    // The library and the device list share the row; the filter tabs show their count.
    private static Control BuildLibraryPresetTemplate() => BuildPresetRow();

    private static Control BuildDevicePresetTemplate() => BuildPresetRow();

    private static Control BuildFilterOptionTemplate()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} ({1})",
            Bindings = { new Binding("Label"), new Binding("Count") }
        });
        return text;
    }
}
