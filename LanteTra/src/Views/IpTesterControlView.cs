/*
 * Builds, in code, the Avalonia templates that this view uses to lay out its content host and its
 * two step lists. Each static factory returns a template, and each template's lambda creates new
 * controls every time it is applied. Data bindings find their values by property name on whatever
 * item becomes the data context, so any object with matching properties will work. Colours come
 * from resource observables looked up by key, so brushes follow changes to those resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace LanteTra.Views
{
    public partial class IpTesterControlView : ViewBase<LanteTra.ViewModels.IpTesterControlViewModel>
    {
        /// <summary>
        /// Template of the content host: a border that takes background and padding from its owner
        /// and presents the owner's content.
        /// </summary>
        private static FuncControlTemplate<ContentControl> CreateContentTemplate()
        {
            // TemplateBinding links the border to the templated owner, so later changes to the
            // owner's Background or Padding reach the border directly.
            return new FuncControlTemplate<ContentControl>((owner, scope) =>
            {
                var border = new Border();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                // The presenter sits inside the border, so the owner's padding surrounds the
                // content instead of being applied inside it.
                var presenter = new ContentPresenter();
                border.Child = presenter;
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                return border;
            });
        }

        /// <summary>
        /// Items panel of the step list.
        /// </summary>
        private static FuncTemplate<Panel?> CreateStepsPanel()
        {
            // The wrap panel places steps left to right and starts a new line when the width runs
            // out.
            return new FuncTemplate<Panel?>(() => new WrapPanel
            {
                Orientation = Orientation.Horizontal
            });
        }

        /// <summary>
        /// One step in the step list: a connector line and a marker with the step title.
        /// </summary>
        private static FuncDataTemplate<object> CreateStepTemplate()
        {
            // The template accepts any item. Its bindings resolve by name, so the item needs
            // IsActive, IsDone and Label.
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 0, 2)
                };

                // With its margins, the connector takes 4 + 14 + 4 = 22 pixels of width before
                // each step marker.
                var line = new Rectangle
                {
                    Width = 14,
                    Height = 1,
                    Margin = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(line);
                // The fill follows the keyed resource, so the line's colour changes when that
                // resource is replaced.
                line.Bind(Shape.FillProperty, line.GetResourceObservable("DEVICE_TREE_LIGHT_GREY"));
                // The connector shows only while the item's IsActive is true.
                line.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));

                var step = new Border();
                panel.Children.Add(step);
                // Every marker keeps the "step" class; "active" and "done" are added and removed
                // by the bindings, and both can apply at the same time.
                step.Classes.Add("step");
                step.BindClass("active", new Binding("IsActive"), null);
                step.BindClass("done", new Binding("IsDone"), null);

                var title = new TextBlock();
                step.Child = title;
                title.Bind(TextBlock.TextProperty, new Binding("Label"));

                return panel;
            });
        }

        /// <summary>
        /// A step row: number, title and a warning dot.
        /// </summary>
        private static FuncDataTemplate<object> CreateStepRowTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };

                var number = new TextBlock();
                panel.Children.Add(number);
                // The number is bound to the item's Number property.
                number.Bind(TextBlock.TextProperty, new Binding("Number"));
                number.Bind(TextBlock.ForegroundProperty, number.GetResourceObservable("8_2_TEXT_DARK_GREY"));
                // A minimum width of 26 keeps titles aligned across rows whether the number is one
                // digit or two.
                number.MinWidth = 26;

                var title = new TextBlock();
                panel.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));

                // The 7 by 7 dot is centred vertically beside the title.
                var warning = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(warning);
                warning.Bind(Shape.FillProperty, warning.GetResourceObservable("2_2_ALERT"));
                // The dot shows only when HasWarning is true.
                warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
                // Hovering over the dot shows the item's WarningReason as a tooltip.
                warning.Bind(ToolTip.TipProperty, new Binding("WarningReason"));

                return panel;
            });
        }
    }
}
