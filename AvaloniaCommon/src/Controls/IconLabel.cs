using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AvaloniaCommon.Controls
{
    /// <summary>
    /// An icon followed by a text, as the content of the action and toggle buttons. A missing
    /// icon or an empty text is left out.
    /// </summary>
    public class IconLabel : StackPanel
    {
        public static readonly StyledProperty<IImage?> IconProperty =
            AvaloniaProperty.Register<IconLabel, IImage?>(nameof(Icon));

        public static readonly StyledProperty<string?> TextProperty =
            AvaloniaProperty.Register<IconLabel, string?>(nameof(Text));

        private readonly Image image = new() { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock label = new() { VerticalAlignment = VerticalAlignment.Center };

        public IImage? Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string? Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public IconLabel()
        {
            Orientation = Orientation.Horizontal;
            Spacing = 8;
            Children.Add(image);
            Children.Add(label);
            image.IsVisible = false;
            label.IsVisible = false;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IconProperty)
            {
                image.Source = Icon;
                image.IsVisible = Icon is not null;
            }
            else if (change.Property == TextProperty)
            {
                label.Text = Text;
                label.IsVisible = !string.IsNullOrEmpty(Text);
            }
        }
    }
}
