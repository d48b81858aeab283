/*
 * Builds, in code, the visual tree for one row of the device list and returns it for use as a
 * templated item. A Border carries selection, update and connection state as style classes, and a
 * press on it is routed to the owning DevicesView. Inside, a Panel lays a progress bar behind a
 * six-column grid: device image, model, update status icons, IP address, clock with update
 * indicator, and an identify button. Every binding has no explicit source, so each one reads a
 * property of the row's inherited data context. The SVG icons share one CSS rule that paints them
 * white.
 */
using LanteTra.UserControls;
using LanteTra.ViewModels;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using LanteTra.Converters;
using AvaloniaDialogs.Views;
using Avalonia.Media.Imaging;
using SvgControl = Avalonia.Svg.Skia.Svg;
namespace LanteTra.Views
{
    public partial class DevicesView : ViewBase<DevicesViewModel>
    {
        private partial class XamlClosure_15
        {
            /// <summary>
            /// Called with the service provider of the view being built; it supplies both the root
            /// DevicesView, for the press handler, and the base URI used to resolve the relative
            /// SVG asset paths below.
            /// </summary>
            public static object? Build_7(IServiceProvider serviceProvider)
            {
                // Applied as CSS to each white icon in the row: the spinner, the clock face, the
                // checkmark and the identify icon.
                const string whiteFill = ".main { fill: #FFFFFF; }";

                // The cast assumes the root object is a DevicesView; the row needs that instance
                // only to attach OnDeviceRowPointerPressed.
                var root = (DevicesView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;
                var baseUri = (serviceProvider.GetService(typeof(IUriContext)) as IUriContext)?.BaseUri;

                var row = new Border
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 2, 0, 2)
                };
                row.Classes.Add("row");
                // Each BindClass adds its class while the bound value is true and removes it when
                // false; the "!" in "!IsConnected" negates the value, so row-disconnected is set
                // when IsConnected is false.
                row.BindClass("row-selected", new Binding("IsSelected"), null!);
                row.BindClass("row-updating", new Binding("IsUpdating"), null!);
                row.BindClass("row-disconnected", new Binding("!IsConnected"), null!);
                // Direct plus Bubble lets the handler see presses on the border itself and on any
                // child. Because handled events are not requested, a child that marks the press
                // handled keeps it from reaching the view.
                row.AddHandler(InputElement.PointerPressedEvent, root.OnDeviceRowPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                // A Panel stacks its children in the same space, so the progress bar added first
                // is drawn behind the grid and fills the whole row as a background bar.
                var content = new Panel();
                row.Child = content;

                // With the range 0 to 100, UpdateProgress reads as a percentage; for example, a
                // value of 45 fills 45 percent of the row width.
                var progress = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100
                };
                progress.Classes.Add("progress-row");
                progress.Bind(RangeBase.ValueProperty, new Binding("UpdateProgress"));
                progress.Bind(Visual.IsVisibleProperty, new Binding("IsUpdating"));
                content.Children.Add(progress);

                // Only column 1, the model name, is star-sized, so it takes whatever width the
                // five Auto columns leave.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
                    Margin = new Thickness(8, 2, 0, 2)
                };
                content.Children.Add(grid);

                var deviceImage = new Image
                {
                    Width = 36,
                    Height = 36,
                    MinWidth = 44,
                    Margin = new Thickness(0, 0, 8, 0),
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(deviceImage, 0);
                deviceImage.Bind(Image.SourceProperty, new Binding("DeviceImage"));
                grid.Children.Add(deviceImage);

                var modelText = new TextBlock();
                Grid.SetColumn(modelText, 1);
                modelText.Classes.Add("table-cell");
                modelText.Classes.Add("table-cell-first");
                modelText.Bind(TextBlock.TextProperty, new Binding("IpModel"));
                grid.Children.Add(modelText);

                // The spinner, clock and checkmark all sit in this one panel and overlap in column
                // 2; which of them shows depends on IsUpdating, IsUpdatePending and IsUpdateDone.
                // MinWidth keeps the column from collapsing when none of them is visible.
                var statusPanel = new Panel
                {
                    MinWidth = 44,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(statusPanel, 2);
                grid.Children.Add(statusPanel);

                // With a centered RenderTransformOrigin, any rotation applied through the
                // icon-spinning class turns the image about its middle rather than its corner.
                var spinner = new Image
                {
                    Width = 22,
                    Height = 22,
                    Stretch = Stretch.Uniform,
                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative)
                };
                spinner.Classes.Add("icon-spinning");
                spinner.Bind(Visual.IsVisibleProperty, new Binding("IsUpdating"));
                spinner.Source = new SvgImage
                {
                    Source = SvgSource.Load("/Assets/Gfx/_Icon_Update_turning.svg", baseUri),
                    Css = whiteFill
                };
                statusPanel.Children.Add(spinner);

                var clock = new Panel
                {
                    Width = 22,
                    Height = 22
                };
                clock.Bind(Visual.IsVisibleProperty, new Binding("IsUpdatePending"));
                statusPanel.Children.Add(clock);

                var clockFace = new Image
                {
                    Width = 22,
                    Height = 22,
                    Stretch = Stretch.Uniform,
                    Source = new SvgImage
                    {
                        Source = SvgSource.Load("/Assets/Gfx/clock_outer_circle.svg", baseUri),
                        Css = whiteFill
                    }
                };
                clock.Children.Add(clockFace);

                // The negative top margin equal to the height puts the hand's bottom edge on the
                // clock centre: in the 22-high panel the arranged area runs from -4.5 to 22, and
                // centering a 4.5-high rectangle there gives a top of 6.5 and a bottom of 11. With
                // the origin at the bottom centre, a rotation set by a style turns the hand around
                // that centre.
                var hourHand = new Rectangle
                {
                    Width = 1.5,
                    Height = 4.5,
                    Fill = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -4.5, 0, 0),
                    RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative)
                };
                hourHand.Classes.Add("clock-hand-hour");
                clock.Children.Add(hourHand);

                // Same layout trick as the hour hand: for 7 high, the area runs from -7 to 22, so
                // the hand spans 4 to 11, again ending at the centre.
                var minuteHand = new Rectangle
                {
                    Width = 1.5,
                    Height = 7,
                    Fill = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -7, 0, 0),
                    RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative)
                };
                minuteHand.Classes.Add("clock-hand");
                clock.Children.Add(minuteHand);

                // Unlike the other icons, this control is given the service provider instead of a
                // loaded SvgSource, and its CSS is set through the attached property before Path
                // is assigned.
                var checkmark = new SvgControl(serviceProvider)
                {
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform
                };
                SvgControl.SetCss(checkmark, whiteFill);
                checkmark.Path = "/Assets/Gfx/Icon_Checkmark.svg";
                checkmark.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateDone"));
                statusPanel.Children.Add(checkmark);

                var ipText = new TextBlock
                {
                    MinWidth = 60,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                Grid.SetColumn(ipText, 3);
                ipText.Classes.Add("table-cell");
                ipText.Bind(TextBlock.TextProperty, new Binding("IpAddress"));
                grid.Children.Add(ipText);

                // Keeps the clock text and the optional update indicator side by side in column 4,
                // 4 units apart.
                var clockPanel = new StackPanel
                {
                    MinWidth = 60,
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(clockPanel, 4);
                grid.Children.Add(clockPanel);

                var clockText = new TextBlock();
                clockText.Bind(TextBlock.TextProperty, new Binding("ClockDisplay"));
                clockText.Classes.Add("table-cell");
                clockPanel.Children.Add(clockText);

                // The indicator's state comes from UpdateState, while its visibility is bound
                // separately to ShowUpdateIndicator.
                var updateIndicator = new UpdateIndicator();
                updateIndicator.Bind(UpdateIndicator.StateProperty, new Binding("UpdateState"));
                updateIndicator.IconSize = 14;
                updateIndicator.Bind(Visual.IsVisibleProperty, new Binding("ShowUpdateIndicator"));
                updateIndicator.VerticalAlignment = VerticalAlignment.Center;
                clockPanel.Children.Add(updateIndicator);

                // The background colour is ARGB with zero alpha, so it is transparent and only the
                // icon is drawn.
                var identifyButton = new Button
                {
                    MinWidth = 56,
                    Padding = new Thickness(8, 4, 8, 4),
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(identifyButton, 5);
                identifyButton.Bind(Button.CommandProperty, new Binding("IdentifyCommand"));
                grid.Children.Add(identifyButton);

                var identifyIcon = new Image();
                identifyIcon.Classes.Add("icon-identify");
                // Toggling icon-identify-on with IsIdentifyingOn lets styles show the identify
                // state on the icon, while clicks run IdentifyCommand through the button.
                identifyIcon.BindClass("icon-identify-on", new Binding("IsIdentifyingOn"), null!);
                identifyIcon.Width = 24;
                identifyIcon.Height = 24;
                identifyIcon.Stretch = Stretch.Uniform;
                identifyIcon.Source = new SvgImage
                {
                    Source = SvgSource.Load("/Assets/Gfx/_Icon_Identify.svg", baseUri),
                    Css = whiteFill
                };
                identifyButton.Content = identifyIcon;

                // The row is returned without a DataContext of its own, so all bindings above
                // resolve against the one it inherits where it is placed.
                return row;
            }
        }
    }
}
