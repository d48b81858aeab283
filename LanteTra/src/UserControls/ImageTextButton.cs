/*
 * A Button whose content is built in code as an image stacked above centred, wrapping text. The
 * image source, image size and text are bound back to the button's own ImageSource, IconSize and
 * Text properties, so setting them later updates the children. StyleKeyOverride keeps the standard
 * Button styling.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace LanteTra.UserControls;

public class ImageTextButton : Button
{
    public static readonly StyledProperty<IImage?> ImageSourceProperty =
        AvaloniaProperty.Register<ImageTextButton, IImage?>("ImageSource");

    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ImageTextButton, string?>("Text");

    /// <summary>
    /// The default of 24 is applied to both the width and height of the image.
    /// </summary>
    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<ImageTextButton, double>("IconSize", 24);

    /// <summary>
    /// Avalonia looks up styles by this key, so the derived class still receives the Button theme
    /// and template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public IImage? ImageSource
    {
        get => GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public ImageTextButton()
    {
        Background = Brushes.Transparent;

        var stack = new StackPanel
        {
            Spacing = 5,
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent
        };

        // The image and text ignore hit testing, so presses land on the button itself.
        var image = new Image
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        };

        var textBlock = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            IsHitTestVisible = false
        };

        // Source = this makes the bindings resolve against the button rather than its DataContext.
        image.Bind(Image.SourceProperty, new Binding(nameof(ImageSource)) { Source = this });
        image.Bind(WidthProperty, new Binding(nameof(IconSize)) { Source = this });
        image.Bind(HeightProperty, new Binding(nameof(IconSize)) { Source = this });
        textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(Text)) { Source = this });

        stack.Children.Add(image);
        stack.Children.Add(textBlock);
        // Assigning Content later from outside replaces this whole stack, along with its bound
        // image and text.
        Content = stack;
    }
}
