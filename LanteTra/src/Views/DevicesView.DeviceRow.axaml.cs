    /*
     * Builds, in code, the visual tree for one row of the devices table: a Border holding a
     * firmware-update progress bar with a ten-column grid of cells drawn over it. Every cell binds
     * by property path to the row's data context, so controls show, hide and restyle themselves as
     * flags such as IsUpdatingFirmware, IsEditingLabel or CanEdit change, and buttons take their
     * commands from that same context. BuildDeviceRow calls the Build*Cell helpers, and each
     * helper places its control in a fixed grid column. The helpers share small factories for edit
     * buttons, icon buttons, key bindings, editor fonts and SVG images. Every SVG made here
     * resolves against one avares base URI and gets the same white-fill CSS.
     */
    using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using LanteTra.Services;
using LanteTra.UserControls;
using LanteTra.ViewModels;
using SvgControl = Avalonia.Svg.Skia.Svg;

namespace LanteTra.Views
{
    public partial class DevicesView : ViewBase<DevicesViewModel>
    {
        /// <summary>
        /// CSS given to every SVG created in this class, so elements of class "main" are filled
        /// white whatever colour the asset file itself uses.
        /// </summary>
        private const string WhiteFillCss = ".main { fill: #FFFFFF; }";

        /// <summary>
        /// Base that relative asset paths such as "/Assets/Gfx/Icon_Checkmark.svg" are resolved
        /// against; the avares scheme addresses resources embedded in the LanteTra assembly.
        /// </summary>
        private static readonly Uri AssetsBaseUri = new Uri("avares://LanteTra/");

        /// <summary>
        /// Sets no DataContext, so all bindings below resolve against whatever device item the
        /// returned row inherits its context from.
        /// </summary>
        private Control BuildDeviceRow()
        {
            var row = new Border
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0, 1, 0, 1),
            };
            row.Classes.Add("row");
            // BindClass adds or removes the style class as the bound value changes; the "!" in
            // "!IsConnected" negates it, so "row-disconnected" is present exactly while
            // IsConnected is false.
            row.BindClass("row-selected", new Binding("IsSelected"), null);
            row.BindClass("row-disconnected", new Binding("!IsConnected"), null);
            // Direct plus Bubble lets presses on child controls bubble up to
            // OnDeviceRowPointerPressed, but because handledEventsToo is left at its default
            // false, presses a child has already marked handled are not delivered here.
            row.AddHandler(PointerPressedEvent, OnDeviceRowPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // A Panel stacks its children in the same space with later ones on top, so the
            // progress bar added first acts as a background under the grid.
            var content = new Panel();
            row.Child = content;

            // With a 0–100 range, UpdateProgress is read as a percentage: a value of 45 fills just
            // under half the row width.
            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
            };
            progress.Classes.Add("progress-row");
            progress.Bind(RangeBase.ValueProperty, new Binding("UpdateProgress"));
            progress.Bind(IsVisibleProperty, new Binding("IsUpdatingFirmware"));
            content.Children.Add(progress);

            // Columns by index: 0 icon, 1 name, 2 identify button, 3 UID, 4 label, 5 firmware, 6
            // DMX address, 7 personality, 8 update-status icon, 9 status text and cancel. The two
            // star columns share the leftover width equally.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("32,*,56,140,210,110,100,140,40,*"),
                Margin = new Thickness(16, 1, 4, 1),
            };
            content.Children.Add(grid);

            var icon = new Image
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 6, 0),
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icon, 0);
            icon.Bind(Image.SourceProperty, new Binding("ProductImage"));
            grid.Children.Add(icon);

            var name = new TextBlock();
            Grid.SetColumn(name, 1);
            name.Classes.Add("table-cell");
            name.Classes.Add("table-cell-first");
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            grid.Children.Add(name);

            // Adding order does not decide position; each Build* helper sets its own Grid column,
            // so a column change must also match the definitions above.
            grid.Children.Add(BuildUpdateStatusCell());
            grid.Children.Add(BuildIdentifyButton());

            var model = new TextBlock();
            Grid.SetColumn(model, 3);
            model.Classes.Add("table-cell");
            model.Bind(TextBlock.TextProperty, new Binding("UidText"));
            grid.Children.Add(model);

            grid.Children.Add(BuildLabelCell());
            grid.Children.Add(BuildFirmwareCell());
            grid.Children.Add(BuildAddressCell());
            grid.Children.Add(BuildPersonalityCell());
            grid.Children.Add(BuildStatusCell());

            return row;
        }

        /// <summary>
        /// Three indicators share one Panel in column 8, each driven by its own flag: spinner while
        /// IsUpdatingFirmware, clock while IsWaitingForDevice, checkmark while IsUpdateCompleted. A
        /// Panel overlaps its children, so if several flags are true at once the icons draw on top
        /// of each other.
        /// </summary>
        private Control BuildUpdateStatusCell()
        {
            var cell = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(cell, 8);

            var spinner = new Image
            {
                Width = 20,
                Height = 20,
                Stretch = Stretch.Uniform,
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                Source = CreateSvgImage("/Assets/Gfx/_Icon_Update_turning.svg"),
            };
            spinner.Classes.Add("icon-spinning");
            spinner.Bind(IsVisibleProperty, new Binding("IsUpdatingFirmware"));
            cell.Children.Add(spinner);

            var clock = new Panel
            {
                Width = 20,
                Height = 20,
            };
            clock.Bind(IsVisibleProperty, new Binding("IsWaitingForDevice"));
            clock.Children.Add(new Image
            {
                Width = 20,
                Height = 20,
                Stretch = Stretch.Uniform,
                Source = CreateSvgImage("/Assets/Gfx/clock_outer_circle.svg"),
            });
            clock.Children.Add(CreateClockHand("clock-hand-hour", 4));
            clock.Children.Add(CreateClockHand("clock-hand", 6));
            cell.Children.Add(clock);

            var finished = CreateSvg("/Assets/Gfx/Icon_Checkmark.svg", 20);
            finished.Bind(IsVisibleProperty, new Binding("IsUpdateCompleted"));
            cell.Children.Add(finished);

            return cell;
        }

        /// <summary>
        /// Centred vertically with a negative top margin equal to its length, the hand's bottom
        /// lands on the cell centre: in a 20px clock a 6px hand gets a 26px slot starting at -6, is
        /// centred at offset 10, and so spans 4 to 10. The bottom-centre transform origin then
        /// makes rotations pivot on the clock's centre.
        /// </summary>
        private static Rectangle CreateClockHand(string className, double length)
        {
            var hand = new Rectangle
            {
                Width = 1.5,
                Height = length,
                Fill = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -length, 0, 0),
                RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            };
            hand.Classes.Add(className);
            return hand;
        }

        /// <summary>
        /// Sits in column 2; the icon gets the "icon-identify-on" class while IsIdentifying is
        /// true, and clicking runs ToggleIdentifyCommand from the row's context.
        /// </summary>
        private Control BuildIdentifyButton()
        {
            var identify = new Button
            {
                Padding = new Thickness(6, 0, 6, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            Grid.SetColumn(identify, 2);
            identify.Bind(Button.CommandProperty, new Binding("ToggleIdentifyCommand"));

            var identifyIcon = new Image
            {
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform,
                Source = CreateSvgImage("/Assets/Gfx/_Icon_Identify.svg"),
            };
            identifyIcon.Classes.Add("icon-identify");
            identifyIcon.BindClass("icon-identify-on", new Binding("IsIdentifying"), null);
            identify.Content = identifyIcon;

            return identify;
        }

        /// <summary>
        /// The read-only view and the editor share one Panel with opposite IsEditingLabel
        /// visibility, so exactly one of them shows. The transparent Border background makes the
        /// whole cell hit-testable, and its IsPointerOver drives the pen button's visibility.
        /// </summary>
        private Control BuildLabelCell()
        {
            var labelCell = new Border
            {
                Name = "LabelCell",
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            Grid.SetColumn(labelCell, 4);

            var labelContent = new Panel();
            labelCell.Child = labelContent;

            var labelView = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            labelView.Bind(IsVisibleProperty, new Binding("!IsEditingLabel"));

            var labelText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            labelText.Classes.Add("table-cell");
            labelText.Bind(TextBlock.TextProperty, new Binding("DeviceLabel"));
            labelView.Children.Add(labelText);
            // The label cell is passed as hover source, so the pen appears when the pointer is
            // anywhere over the cell, not only over the text.
            labelView.Children.Add(CreateEditButton("Edit the device label", "BeginEditLabelCommand", labelCell));
            labelContent.Children.Add(labelView);

            var labelEditor = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            labelEditor.Bind(IsVisibleProperty, new Binding("IsEditingLabel"));

            var labelBox = new TextBox
            {
                Width = 130,
                MinHeight = 0,
                Padding = new Thickness(4, 1, 4, 1),
            };
            ApplyEditorFont(labelBox);
            labelBox.VerticalAlignment = VerticalAlignment.Center;
            labelBox.VerticalContentAlignment = VerticalAlignment.Center;
            // Caps typed input at 32 characters.
            labelBox.MaxLength = 32;
            labelBox.AttachedToVisualTree += OnLabelEditorAttached;
            // TwoWay so text typed here is written back to LabelEditValue on the row's context,
            // where the commit and cancel commands can act on it.
            labelBox.Bind(TextBox.TextProperty, new Binding("LabelEditValue") { Mode = BindingMode.TwoWay });
            // Enter and Escape run the same commands as the apply and discard buttons next to the
            // box.
            labelBox.KeyBindings.Add(CreateKeyBinding("Enter", "CommitLabelCommand", labelBox));
            labelBox.KeyBindings.Add(CreateKeyBinding("Escape", "CancelEditLabelCommand", labelBox));
            labelEditor.Children.Add(labelBox);

            labelEditor.Children.Add(CreateIconButton("Apply the device label", "CommitLabelCommand", "/Assets/Gfx/Icon_Checkmark.svg"));
            labelEditor.Children.Add(CreateIconButton("Discard the change", "CancelEditLabelCommand", "/Assets/Gfx/Icon_Close-1.svg"));
            labelContent.Children.Add(labelEditor);

            return labelCell;
        }

        /// <summary>
        /// Column 5 shows the version text; the UpdateIndicator next to it takes its state from
        /// FirmwareState and stays hidden until IsSoftwareVersionKnown is true.
        /// </summary>
        private Control BuildFirmwareCell()
        {
            var firmware = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(firmware, 5);

            var version = new TextBlock();
            version.Bind(TextBlock.TextProperty, new Binding("SoftwareVersion"));
            version.Classes.Add("table-cell");
            firmware.Children.Add(version);

            var indicator = new UpdateIndicator();
            indicator.Bind(UpdateIndicator.StateProperty, new Binding("FirmwareState"));
            indicator.IconSize = 14;
            indicator.Height = 14;
            indicator.Bind(IsVisibleProperty, new Binding("IsSoftwareVersionKnown"));
            indicator.VerticalAlignment = VerticalAlignment.Center;
            firmware.Children.Add(indicator);

            return firmware;
        }

        /// <summary>
        /// Column 6 has no inline editor: the cell only shows DmxStartAddress plus a pen button,
        /// shown on hover, that runs EditStartAddressCommand. The transparent background lets hover
        /// register over the whole cell.
        /// </summary>
        private Control BuildAddressCell()
        {
            var addressCell = new Border
            {
                Name = "AddressCell",
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            Grid.SetColumn(addressCell, 6);

            var addressView = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            addressCell.Child = addressView;

            var address = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            address.Classes.Add("table-cell");
            address.Bind(TextBlock.TextProperty, new Binding("DmxStartAddress"));
            addressView.Children.Add(address);

            var editAddress = CreateEditButton("Edit the DMX start address", "EditStartAddressCommand", addressCell);
            editAddress.HorizontalContentAlignment = HorizontalAlignment.Center;
            addressView.Children.Add(editAddress);

            return addressCell;
        }

        /// <summary>
        /// Column 7 holds a ComboBox and a TextBlock in one Panel. The box shows only while
        /// (pointer over the cell OR its drop-down is open) AND CanEditPersonality; the text shows
        /// whenever the box does not.
        /// </summary>
        private Control BuildPersonalityCell()
        {
            var personalityCell = new Border
            {
                Name = "PersonalityCell",
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(personalityCell, 7);

            var personalityContent = new Panel();
            personalityCell.Child = personalityContent;

            var personalityBox = new ComboBox
            {
                Name = "PersonalityBox",
                MinHeight = 0,
                Padding = new Thickness(4, 1, 4, 1),
            };
            ApplyEditorFont(personalityBox);
            personalityBox.HorizontalAlignment = HorizontalAlignment.Center;
            personalityBox.VerticalAlignment = VerticalAlignment.Center;
            personalityBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailablePersonalities"));
            personalityBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPersonality") { Mode = BindingMode.TwoWay });
            personalityBox.Bind(IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new MultiBinding
                    {
                        // Including IsDropDownOpen keeps the box visible while its list is open,
                        // even when the pointer is no longer over the cell.
                        Converter = BoolConverters.Or,
                        Bindings =
                        {
                            new Binding("IsPointerOver") { Source = personalityCell },
                            new Binding("IsDropDownOpen") { Source = personalityBox },
                        },
                    },
                    new Binding("CanEditPersonality"),
                },
            });
            // The template ignores the item argument; the built TextBlock gets the item as its
            // data context and binds to its Name.
            personalityBox.ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildPersonalityItem());
            personalityContent.Children.Add(personalityBox);

            var personalityText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            personalityText.Classes.Add("table-cell");
            // Bound to the box's own IsVisible and negated, so the plain DmxMode text replaces the
            // box whenever the visibility rule above hides it.
            personalityText.Bind(IsVisibleProperty, new Binding("!IsVisible") { Source = personalityBox });
            personalityText.Bind(TextBlock.TextProperty, new Binding("DmxMode"));
            personalityContent.Children.Add(personalityText);

            return personalityCell;
        }

        /// <summary>
        /// One drop-down entry: the personality name of the entry's data context.
        /// </summary>
        private static Control BuildPersonalityItem()
        {
            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            return name;
        }

        /// <summary>
        /// Column 9 is left-aligned, unlike the centred cells, and pairs the UpdateStatus text with
        /// a cancel button that exists only while IsUpdatingFirmware is true.
        /// </summary>
        private Control BuildStatusCell()
        {
            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(status, 9);

            var statusText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            statusText.Classes.Add("table-cell");
            statusText.Bind(TextBlock.TextProperty, new Binding("UpdateStatus"));
            status.Children.Add(statusText);

            var cancel = new Button
            {
                Padding = new Thickness(4, 0, 4, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(cancel, "Cancel this update");
            cancel.Bind(IsVisibleProperty, new Binding("IsUpdatingFirmware"));
            cancel.Bind(Button.CommandProperty, new Binding("AbortUpdateCommand"));
            cancel.Content = new Image
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                Source = CreateSvgImage("/Assets/Gfx/_Icon_Cancel.svg"),
            };
            status.Children.Add(cancel);

            return status;
        }

        /// <summary>
        /// The pen button is visible only while the pointer is over hoverCell AND CanEdit is true;
        /// CanEdit resolves against the button's inherited data context, while hover is read from
        /// the given cell.
        /// </summary>
        private static Button CreateEditButton(string toolTip, string commandPath, Control hoverCell)
        {
            var button = new Button
            {
                MinWidth = 32,
                Padding = new Thickness(6, 0, 6, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            ToolTip.SetTip(button, toolTip);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.Bind(IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("IsPointerOver") { Source = hoverCell },
                    new Binding("CanEdit"),
                },
            });

            var pen = CreateSvg("/Assets/Gfx/Icon_Edit_Pen.svg", 18);
            pen.VerticalAlignment = VerticalAlignment.Center;
            button.Content = pen;
            return button;
        }

        /// <summary>
        /// Small borderless button for the label editor; the 14px icon keeps it compact beside the
        /// text box.
        /// </summary>
        private static Button CreateIconButton(string toolTip, string commandPath, string iconPath)
        {
            var button = new Button
            {
                Padding = new Thickness(2, 0, 2, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(button, toolTip);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.Content = CreateSvg(iconPath, 14);
            return button;
        }

        /// <summary>
        /// The binding reads "DataContext." + commandPath from owner, so the command comes from the
        /// owner's context; for ("Enter", "CommitLabelCommand", labelBox) it resolves
        /// labelBox.DataContext.CommitLabelCommand.
        /// </summary>
        private static KeyBinding CreateKeyBinding(string gesture, string commandPath, Control owner)
        {
            var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
            keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = owner });
            return keyBinding;
        }

        /// <summary>
        /// Instance method because TryFindResource searches from this view upward. If the font
        /// resource is missing or not a FontFamily, the control keeps its current family, but Light
        /// weight and size 20 are applied either way.
        /// </summary>
        private void ApplyEditorFont(TemplatedControl control)
        {
            if (this.TryFindResource("Helvetica47LightCondensed", out var resource) && resource is FontFamily fontFamily)
            {
                control.FontFamily = fontFamily;
            }

            control.FontWeight = FontWeight.Light;
            control.FontSize = 20;
        }

        /// <summary>
        /// Builds an Svg control of size by size pixels. The relative path is resolved against
        /// AssetsBaseUri given to the constructor, and the CSS is attached before Path is set.
        /// </summary>
        private static SvgControl CreateSvg(string path, double size)
        {
            var svg = new SvgControl(AssetsBaseUri)
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
            };
            SvgControl.SetCss(svg, WhiteFillCss);
            svg.Path = path;
            return svg;
        }

        /// <summary>
        /// Produces an image source for Image controls, unlike CreateSvg which returns a control;
        /// the file is loaded at once through SvgSource.Load with the same base URI and white-fill
        /// CSS.
        /// </summary>
        private static SvgImage CreateSvgImage(string path)
        {
            return new SvgImage
            {
                Source = SvgSource.Load(path, AssetsBaseUri),
                Css = WhiteFillCss,
            };
        }
    }
}
