using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AvaloniaCommon.Controls
{
    /// <summary>
    /// Draws an icon in one colour: the icon's alpha is the mask through which Tint is painted.
    /// Without a Tint the icon is drawn as it is.
    /// </summary>
    public class TintIcon : Control
    {
        public static readonly StyledProperty<IImage?> IconProperty =
            AvaloniaProperty.Register<TintIcon, IImage?>(nameof(Icon));

        public static readonly StyledProperty<IBrush?> TintProperty =
            AvaloniaProperty.Register<TintIcon, IBrush?>(nameof(Tint));

        static TintIcon()
        {
            AffectsRender<TintIcon>(IconProperty, TintProperty);
        }

        public IImage? Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public IBrush? Tint
        {
            get => GetValue(TintProperty);
            set => SetValue(TintProperty, value);
        }

        public override void Render(DrawingContext context)
        {
            if (Icon is not { } icon)
                return;

            var rect = new Rect(Bounds.Size);
            if (Tint is null || icon is not IImageBrushSource source)
            {
                context.DrawImage(icon, rect);
                return;
            }

            using (context.PushOpacityMask(new ImageBrush(source) { Stretch = Stretch.Uniform }, rect))
                context.FillRectangle(Tint, rect);
        }
    }
}
