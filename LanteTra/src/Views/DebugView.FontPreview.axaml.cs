/*
 * Builds, in code, the data template for one row of a font preview list: the item's name on the
 * left and a framed text sample on the right. Per-item values (Name, FontFamily, NudgeMargin) bind
 * to the row's own data context. Shared settings such as sample text, size, weight, row height and
 * guides bind through ViewModelBinding to the DataContext of the nearest ancestor UserControl. The
 * controls nest as frame border, guide border, then sample text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LanteTra.Converters;
using LanteTra.Services;
using LanteTra.ViewModels;
using System;

namespace LanteTra.Views;

public partial class DebugView : UserControl
{
    /// <summary>
    /// The template ignores both lambda arguments; each row's item reaches its controls through the
    /// inherited DataContext.
    /// </summary>
    public static FuncDataTemplate<object> FontPreviewTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildFontPreviewRow());

    /// <summary>
    /// Prefixes the path with "DataContext." so that, for example, "FontSize" reads the hosting
    /// UserControl's DataContext.FontSize instead of a property on the row item.
    /// </summary>
    private static Binding ViewModelBinding(string path, IValueConverter? converter = null)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            },
            Converter = converter
        };
    }

    private static Control BuildFontPreviewRow()
    {
        // The name column is fixed at 220 pixels, so every row's sample starts at the same x
        // position.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(220, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            Margin = new Thickness(0, 2, 0, 2)
        };

        // Trims with an ellipsis because the fixed-width column cannot grow for long names.
        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFAAAAAA),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(nameText);

        var previewFrame = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF202020),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2ECC71),
            BorderThickness = new Thickness(1)
        };
        Grid.SetColumn(previewFrame, 1);
        // Every row takes its height from the view model, so all rows stay the same height.
        previewFrame.Bind(Layoutable.HeightProperty, ViewModelBinding("RowHeight"));
        row.Children.Add(previewFrame);

        // Left alignment keeps the guide only as wide as the sample, so when ShowGuides turns on,
        // its border and background outline the text's layout box.
        var guide = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFFF00FF),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        guide.Bind(Border.BorderThicknessProperty, ViewModelBinding("ShowGuides", BoolToThicknessConverter.Instance));
        guide.Bind(Border.BackgroundProperty, ViewModelBinding("ShowGuides", BoolToGuideBrushConverter.Instance));
        guide.Bind(Layoutable.VerticalAlignmentProperty, ViewModelBinding("SampleVerticalAlignment"));
        previewFrame.Child = guide;

        var sample = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        sample.Bind(TextBlock.TextProperty, ViewModelBinding("SampleText"));
        sample.Bind(TextBlock.FontFamilyProperty, new Binding("FontFamily"));
        sample.Bind(TextBlock.FontSizeProperty, ViewModelBinding("FontSize"));
        sample.Bind(TextBlock.FontWeightProperty, ViewModelBinding("FontWeight"));
        sample.Bind(TextBlock.FontStyleProperty, ViewModelBinding("FontStyle"));
        sample.Bind(TextBlock.LineHeightProperty, ViewModelBinding("EffectiveLineHeight"));
        sample.Bind(TextBlock.TextTrimmingProperty, ViewModelBinding("EffectiveTrimming"));
        // FontFamily and NudgeMargin come from the item, so each row uses its own font and offset.
        sample.Bind(Layoutable.MarginProperty, new Binding("NudgeMargin"));
        guide.Child = sample;

        return row;
    }
}
