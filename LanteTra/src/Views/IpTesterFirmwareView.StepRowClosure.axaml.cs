/*
 * Builds one row of a vertical step list in code. The row has a fixed 42-pixel marker column and a
 * text column capped at 560 pixels. Each visual takes its state from the row's data context
 * through bindings such as IsActive, IsDone, IsFailed, IsPending and the Show flags, so that
 * object must expose these members. The bindings only toggle style classes and visibility, and the
 * look comes from styles that match classes like step-dot, done and failed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LanteTra.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace LanteTra.Views;

public partial class IpTesterFirmwareView : ViewBase<IpTesterFirmwareViewModel>
{
    private partial class XamlClosure_19
    {
        // One step row: a marker column (halo, dot, connecting line) and a text column.
        public static object Build_1(IServiceProvider serviceProvider)
        {
            // ColumnSpacing puts the 16-pixel gap between the marker and the text, so neither
            // child needs a margin for it.
            var root = new Grid { ColumnSpacing = 16d };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42d, GridUnitType.Pixel) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star), MaxWidth = 560d });

            // The 42-pixel top row matches the column width, giving the halo and dot a square
            // cell. The star row takes the rest of the row height for the connecting line.
            var marker = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(42d, GridUnitType.Pixel)),
                    new RowDefinition(new GridLength(1d, GridUnitType.Star))
                }
            };
            Grid.SetColumn(marker, 0);
            root.Children.Add(marker);

            // The halo and dot share row 0 and overlap. The halo is added first, so it draws
            // behind the dot.
            var halo = new Ellipse();
            Grid.SetRow(halo, 0);
            halo.Classes.Add("step-halo");
            halo.Classes.Add("pulse");
            halo.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
            marker.Children.Add(halo);

            var dot = new Border();
            Grid.SetRow(dot, 0);
            dot.Classes.Add("step-dot");
            // These class bindings are independent, so if several flags are true at once, every
            // matching class applies.
            dot.BindClass("active", new Binding("IsActive"), null);
            dot.BindClass("done", new Binding("IsDone"), null);
            dot.BindClass("failed", new Binding("IsFailed"), null);
            marker.Children.Add(dot);

            // A Grid stacks the number, check and cross in one cell, and their visibility bindings
            // decide which one shows.
            var dotContent = new Grid();
            dot.Child = dotContent;

            var number = new TextBlock();
            number.Bind(TextBlock.TextProperty, new Binding("Number"));
            number.Bind(Visual.IsVisibleProperty, new Binding("ShowNumber"));
            dotContent.Children.Add(number);

            // The path spans 0 to 13 across and 0.5 to 9.5 down, so it fits inside the 13 by 10
            // size.
            var check = new Path
            {
                Width = 13d,
                Height = 10d,
                Data = Geometry.Parse("M 0,5 L 4.5,9.5 L 13,0.5")
            };
            check.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));
            dotContent.Children.Add(check);

            var cross = new Path
            {
                Width = 10d,
                Height = 10d,
                Data = Geometry.Parse("M 0,0 L 10,10 M 10,0 L 0,10")
            };
            cross.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
            dotContent.Children.Add(cross);

            // The line fills the star row and stretches with the row height. MinHeight 14 keeps it
            // visible when the text column is short, and the 2-pixel margins leave a gap at each
            // end.
            var line = new Rectangle();
            Grid.SetRow(line, 1);
            line.Classes.Add("step-line");
            line.BindClass("done", new Binding("IsDone"), null);
            line.MinHeight = 14d;
            line.Margin = new Thickness(0d, 2d, 0d, 2d);
            line.HorizontalAlignment = HorizontalAlignment.Center;
            line.Bind(Visual.IsVisibleProperty, new Binding("ShowLine"));
            marker.Children.Add(line);

            // The bottom margin of 22 makes the row taller than its text, which spaces the rows
            // apart and lengthens the line.
            var texts = new StackPanel
            {
                Spacing = 1d,
                Margin = new Thickness(0d, 7d, 0d, 22d)
            };
            Grid.SetColumn(texts, 1);
            root.Children.Add(texts);

            var title = new TextBlock();
            title.Classes.Add("step-title");
            title.BindClass("pending", new Binding("IsPending"), null);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            texts.Children.Add(title);

            var detail = new TextBlock();
            detail.Classes.Add("step-detail");
            detail.BindClass("pending", new Binding("IsPending"), null);
            detail.BindClass("failed", new Binding("IsFailed"), null);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            texts.Children.Add(detail);

            // With a range of 0 to 100, Progress is read as a percentage, and ProgressBar clamps
            // values outside that range.
            var progress = new ProgressBar();
            progress.Classes.Add("progress-thin");
            progress.Minimum = 0d;
            progress.Maximum = 100d;
            progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
            progress.Bind(Visual.IsVisibleProperty, new Binding("ShowProgress"));
            progress.Margin = new Thickness(0d, 8d, 0d, 0d);
            progress.HorizontalAlignment = HorizontalAlignment.Stretch;
            texts.Children.Add(progress);

            // Each call builds a new tree, so every row gets its own controls.
            return root;
        }
    }
}
