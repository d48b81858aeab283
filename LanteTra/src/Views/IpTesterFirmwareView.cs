/*
 * Builds the IP-Tester firmware update page in code: a header, a status strip, a left column for
 * choosing the image and starting or cancelling, and a right column listing the update steps.
 * BuildLayout first adds the shared style include, then the local file-button and step styles,
 * then sets Content to the grid from BuildRootGrid. The styles sit in the view's own Styles
 * collection, so they reach every control placed under it. All shown values and commands come
 * through bindings such as StatusText, HasImage, StartUpdateCommand and Steps, resolved against
 * the inherited data context, and the view keeps no fields of its own. Theme brushes and fonts are
 * looked up by key through Resource at the moment each style is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using LanteTra.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace LanteTra.Views;

public partial class IpTesterFirmwareView : ViewBase<IpTesterFirmwareViewModel>
{
    /// <summary>
    /// Factory that assigns ViewModel in an object initializer, so the property is set right after
    /// construction and before the caller receives the view.
    /// </summary>
    public static IpTesterFirmwareView WithViewModel(IpTesterFirmwareViewModel viewModel)
    {
        IpTesterFirmwareView view = new()
        {
            ViewModel = viewModel
        };
        return view;
    }

    /// <summary>
    /// The shared sheet is added before the local rules, so the local rules come later in the same
    /// collection and take effect where both set the same property on the same match. Content is
    /// built after all styles are in place.
    /// </summary>
    private void BuildLayout()
    {
        Styles.Add(CreateSharedStyles());
        AddFileButtonStyles();
        AddStepStyles();
        Content = BuildRootGrid();
    }

    /// <summary>
    /// Searches from this control up through its resource scopes first, then falls back to the
    /// application resources, for example when the view has no parent yet. Returns null when
    /// neither finds the key or when there is no current application. The returned value is a fixed
    /// object, so a setter built from it does not follow later changes to that resource.
    /// </summary>
    private object? Resource(string key)
    {
        if (this.TryFindResource(key, out object? value))
        {
            return value;
        }
        return Application.Current?.FindResource(key);
    }

    /// <summary>
    /// The Style constructor passes null into the selector function, so a call such as
    /// x.OfType&lt;Button&gt;() starts a fresh selector chain. Setters are appended in argument
    /// order.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params Setter[] setters)
    {
        Style style = new(selector);
        foreach (Setter setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// Returns a selector function, not a selector. For ("loaded", ":pointerover") it yields
    /// Button.button-file.loaded:pointerover /template/ ContentPresenter#PART_ContentPresenter.
    /// Names beginning with a colon are pseudo-classes, so one loop handles both kinds. The
    /// background is set on the named presenter inside the button's template rather than on the
    /// Button itself.
    /// </summary>
    private static Func<Selector?, Selector> FileButtonPresenter(params string[] classes) => x =>
    {
        Selector selector = x.OfType<Button>().Class("button-file");
        foreach (string name in classes)
        {
            selector = selector.Class(name);
        }
        return selector.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");
    };

    private void AddFileButtonStyles()
    {
        // Base look of the file picker: a flat, full-width button with a hand cursor. This
        // background is set on the Button. The state rules that follow act on its template
        // presenter instead.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("button-file"),
            new Setter(TemplatedControl.BackgroundProperty, Resource("DEVICE_TREE_DARK_GREY")),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 12, 14, 12)),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        // Each presenter rule overrides the background that the template gives that part, but only
        // while the matching state is active.
        Styles.Add(CreateStyle(FileButtonPresenter(":pointerover"),
            new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF383838))));

        Styles.Add(CreateStyle(FileButtonPresenter(":pressed"),
            new Setter(ContentPresenter.BackgroundProperty, Resource("DEVICE_ROW_SELECTED"))));

        // While disabled, the presenter keeps the normal brush. The opacity rule below dims the
        // whole button rather than recolouring it.
        Styles.Add(CreateStyle(FileButtonPresenter(":disabled"),
            new Setter(ContentPresenter.BackgroundProperty, Resource("DEVICE_TREE_DARK_GREY"))));

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("button-file").Class(":disabled"),
            new Setter(Visual.OpacityProperty, 0.6)));

        // "loaded" comes from the HasImage class binding on the file button. The loaded rules are
        // added after the plain ones and carry one more class, so a loaded button under the
        // pointer uses the loaded presenter background.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("button-file").Class("loaded"),
            new Setter(TemplatedControl.BackgroundProperty, Resource("DEVICE_ROW_SELECTED"))));

        Styles.Add(CreateStyle(FileButtonPresenter("loaded", ":pointerover"),
            new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF1D5A89))));

        // Without this rule, a disabled loaded button would match the earlier :disabled presenter
        // rule and fall back to the unloaded brush. This keeps the selected brush instead.
        Styles.Add(CreateStyle(FileButtonPresenter("loaded", ":disabled"),
            new Setter(ContentPresenter.BackgroundProperty, Resource("DEVICE_ROW_SELECTED"))));
    }

    /// <summary>
    /// Styles for the rows built by BuildStepItem: the dot and its children, the connector line,
    /// the halo, the title and the detail. The classes active, done, failed and pending that these
    /// rules match come from class bindings on each row.
    /// </summary>
    private void AddStepStyles()
    {
        // CornerRadius 16 is half of the 32 width and height, which turns the square border into a
        // circle.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("step-dot"),
            new Setter(Layoutable.WidthProperty, 32d),
            new Setter(Layoutable.HeightProperty, 32d),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(16)),
            new Setter(Border.BorderThicknessProperty, new Thickness(1.5)),
            new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
            new Setter(Border.BorderBrushProperty, Resource("DEVICE_TREE_LIGHT_GREY"))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("step-dot").Descendant().OfType<TextBlock>(),
            new Setter(TextBlock.FontFamilyProperty, Resource("Helvetica97BlackCondensed")),
            new Setter(TextBlock.FontSizeProperty, 15d),
            new Setter(TextBlock.ForegroundProperty, Resource("8_2_TEXT_DARK_GREY")),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // The marks from CreateStepMark set no stroke of their own, and a Path with neither stroke
        // nor fill draws nothing. This descendant rule is what makes the check and the cross
        // visible.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("step-dot").Descendant().OfType<Path>(),
            new Setter(Shape.StrokeProperty, Resource("6_1_WHITE")),
            new Setter(Shape.StrokeThicknessProperty, 2.5),
            new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
            new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Active, done and failed each repaint the dot. If a step carried more than one of these
        // classes, the rule added later sets the background: failed over done, and done over
        // active.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("step-dot").Class("active"),
            new Setter(Border.BackgroundProperty, Resource("1_1_Primary")),
            new Setter(Border.BorderBrushProperty, Resource("1_1_Primary"))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("step-dot").Class("active").Descendant().OfType<TextBlock>(),
            new Setter(TextBlock.ForegroundProperty, Resource("6_1_WHITE"))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("step-dot").Class("done"),
            new Setter(Border.BackgroundProperty, Resource("2_1_OK")),
            new Setter(Border.BorderBrushProperty, Resource("2_1_OK"))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("step-dot").Class("failed"),
            new Setter(Border.BackgroundProperty, Resource("2_2_ALERT")),
            new Setter(Border.BorderBrushProperty, Resource("2_2_ALERT"))));

        // 42 is 10 more than the 32 dot, leaving a 5-unit ring on each side when the halo is
        // centred on a dot. It also equals the width of the dot column in BuildStepItem.
        Styles.Add(CreateStyle(x => x.OfType<Ellipse>().Class("step-halo"),
            new Setter(Layoutable.WidthProperty, 42d),
            new Setter(Layoutable.HeightProperty, 42d),
            new Setter(Shape.StrokeProperty, Resource("1_1_Primary")),
            new Setter(Shape.StrokeThicknessProperty, 2d)));

        // Only a width is given, so the rectangle is a 1.5-wide rule whose length is left to its
        // container.
        Styles.Add(CreateStyle(x => x.OfType<Rectangle>().Class("step-line"),
            new Setter(Layoutable.WidthProperty, 1.5),
            new Setter(Shape.FillProperty, Resource("DEVICE_TREE_LIGHT_GREY"))));

        Styles.Add(CreateStyle(x => x.OfType<Rectangle>().Class("step-line").Class("done"),
            new Setter(Shape.FillProperty, Resource("2_1_OK"))));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("step-title"),
            new Setter(TextBlock.FontFamilyProperty, Resource("Helvetica47LightCondensed")),
            new Setter(TextBlock.FontSizeProperty, 20d),
            new Setter(TextBlock.ForegroundProperty, Resource("6_1_WHITE"))));

        // Pending changes only the title colour. The font and size from step-title still apply.
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("step-title").Class("pending"),
            new Setter(TextBlock.ForegroundProperty, Resource("8_2_TEXT_DARK_GREY"))));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("step-detail"),
            new Setter(TextBlock.FontFamilyProperty, Resource("Helvetica47LightCondensed")),
            new Setter(TextBlock.FontSizeProperty, 16d),
            new Setter(TextBlock.ForegroundProperty, Resource("7_1_FEEDBACK")),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("step-detail").Class("pending"),
            new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF5A5A5A))));

        // Failed is added after pending, so a detail line carrying both classes uses the failed
        // colour.
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("step-detail").Class("failed"),
            new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFF8A8A))));
    }

    /// <summary>
    /// Classes are added in argument order. A null text gives an empty block, which CreateBoundText
    /// relies on before it attaches the binding.
    /// </summary>
    private static TextBlock CreateText(string? text, params string[] classes)
    {
        TextBlock block = new() { Text = text };
        block.Classes.AddRange(classes);
        return block;
    }

    /// <summary>
    /// The path resolves against the block's inherited DataContext. That lets the same helper serve
    /// the page view model and the step items inside BuildStepItem.
    /// </summary>
    private static TextBlock CreateBoundText(string path, params string[] classes)
    {
        TextBlock block = CreateText(null, classes);
        block.Bind(TextBlock.TextProperty, new Binding(path));
        return block;
    }

    private Control BuildRootGrid()
    {
        // Row 0 holds the header and row 1 the status strip, both sized to their content. Row 2
        // takes all remaining height for the body.
        Grid root = new() { RowDefinitions = new RowDefinitions("Auto,Auto,*") };

        TextBlock title = CreateText("FIRMWARE", "text-headline-primary");
        title.VerticalAlignment = VerticalAlignment.Center;
        Panel header = new() { Margin = new Thickness(20, 20, 20, 0), MinHeight = 46 };
        header.Children.Add(title);
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        Control statusPanel = BuildStatusPanel();
        Grid.SetRow(statusPanel, 1);
        root.Children.Add(statusPanel);

        // The left column is fixed at 480. The steps panel in column 1 gets what is left after the
        // 16 spacing; for example, 1200 of inner width gives it 1200 − 480 − 16 = 704.
        Grid body = new()
        {
            Margin = new Thickness(20, 16, 20, 20),
            ColumnDefinitions = new ColumnDefinitions("480,*"),
            ColumnSpacing = 16
        };
        Grid.SetRow(body, 2);

        Control controlColumn = BuildControlColumn();
        Grid.SetColumn(controlColumn, 0);
        body.Children.Add(controlColumn);

        Control stepsPanel = BuildStepsPanel();
        Grid.SetColumn(stepsPanel, 1);
        body.Children.Add(stepsPanel);

        root.Children.Add(body);
        return root;
    }

    private Control BuildStatusPanel()
    {
        // Column 0 is star-sized, so the status block takes the leftover width and its message
        // wraps. The three metric cells stay at content width, but never below the 190 that
        // CreateCell sets.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };

        Ellipse indicator = new() { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        // The indicator fill and the status text foreground both bind to StatusBrush, so the dot
        // and the word change colour together.
        indicator.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        // The "pulse" class is on only while IsStatusPulsing is true.
        indicator.BindClass("pulse", new Binding("IsStatusPulsing"), null);

        TextBlock statusText = CreateBoundText("StatusText");
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        statusText.SetValue(TextBlock.FontFamilyProperty, Resource("Helvetica97BlackCondensed"));
        statusText.FontSize = 28;
        statusText.VerticalAlignment = VerticalAlignment.Center;

        StackPanel statusLine = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        statusLine.Children.Add(indicator);
        statusLine.Children.Add(statusText);

        TextBlock statusDetail = CreateBoundText("StatusMessage", "text-secondary");
        statusDetail.TextWrapping = TextWrapping.Wrap;

        StackPanel status = new()
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 24, 0)
        };
        status.Children.Add(CreateText("STATUS", "text-caption"));
        status.Children.Add(statusLine);
        status.Children.Add(statusDetail);
        Grid.SetColumn(status, 0);
        grid.Children.Add(status);

        // The number and its unit are separate blocks side by side, so each can carry its own text
        // classes.
        StackPanel progressValue = new() { Orientation = Orientation.Horizontal };
        progressValue.Children.Add(CreateBoundText("ProgressText", "text-value", "text-value-large"));
        progressValue.Children.Add(CreateText("%", "text-unit", "text-unit-large"));

        // The 0–100 range means ProgressPercent is read as a percentage, matching the "%" unit beside
        // ProgressText.
        ProgressBar progressBar = new() { Minimum = 0, Maximum = 100 };
        progressBar.Classes.Add("progress-thin");
        progressBar.Bind(RangeBase.ValueProperty, new Binding("ProgressPercent"));

        grid.Children.Add(CreateCell(1, CreateText("PROGRESS", "text-caption"), progressValue, progressBar));

        // Unlike the fixed "%" beside progress, the unit here is bound (TransferredUnit). The view
        // model therefore chooses the unit that goes with TransferredText.
        StackPanel transferredValue = new() { Orientation = Orientation.Horizontal };
        transferredValue.Children.Add(CreateBoundText("TransferredText", "text-value", "text-value-large"));
        transferredValue.Children.Add(CreateBoundText("TransferredUnit", "text-unit", "text-unit-large"));

        grid.Children.Add(CreateCell(2, CreateText("TRANSFERRED", "text-caption"), transferredValue));

        grid.Children.Add(CreateCell(3,
            CreateText("ELAPSED", "text-caption"),
            CreateBoundText("ElapsedText", "text-value", "text-value-large")));

        Border panel = new()
        {
            Margin = new Thickness(20, 26, 20, 0),
            Padding = new Thickness(20, 14, 20, 14),
            Child = grid
        };
        panel.Classes.Add("panel");
        return panel;
    }

    /// <summary>
    /// Stacks the children top-down in argument order and records the target grid column on the
    /// border. The caller still has to add the returned cell to the grid.
    /// </summary>
    private static Border CreateCell(int column, params Control[] children)
    {
        StackPanel stack = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.AddRange(children);

        Border cell = new() { MinWidth = 190, Child = stack };
        cell.Classes.Add("panel-cell");
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// Row 0 scrolls the image panel and the help banner. Row 1 is sized to content and keeps the
    /// action buttons below the scroller, so they stay in view however tall the content grows.
    /// </summary>
    private Control BuildControlColumn()
    {
        Grid column = new()
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 16
        };

        StackPanel content = new() { Spacing = 12 };
        content.Children.Add(BuildFirmwareImagePanel());
        content.Children.Add(BuildHelpBanner());

        ScrollViewer scroller = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
        Grid.SetRow(scroller, 0);
        column.Children.Add(scroller);

        Control actions = BuildActionButtons();
        Grid.SetRow(actions, 1);
        column.Children.Add(actions);

        return column;
    }

    private Control BuildFirmwareImagePanel()
    {
        // The geometry spans 0 to 20 on both axes. Stretch.Uniform scales it by 32 / 20 = 1.6 to
        // fill the 32 by 32 box.
        Path chipIcon = new()
        {
            Width = 32,
            Height = 32,
            Margin = new Thickness(4, 0, 0, 0),
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M 4,4 H 16 V 16 H 4 Z M 7.5,7.5 H 12.5 V 12.5 H 7.5 Z M 7,0 V 4 M 10,0 V 4 M 13,0 V 4 M 7,16 V 20 M 10,16 V 20 M 13,16 V 20 M 0,7 H 4 M 0,10 H 4 M 0,13 H 4 M 16,7 H 20 M 16,10 H 20 M 16,13 H 20")
        };
        // SetValue takes an object, so the untyped result of Resource can be assigned without
        // casting to a brush. The other SetValue calls with Resource in this file work the same
        // way.
        chipIcon.SetValue(Shape.StrokeProperty, Resource("6_1_WHITE"));
        Grid.SetColumn(chipIcon, 0);

        TextBlock emptyTitle = CreateText("Select firmware image", "label");
        emptyTitle.FontSize = 20;

        // emptyInfo and loadedInfo share grid column 1. Their visibility bindings are opposite
        // ("!HasImage" and "HasImage"), so exactly one is shown at a time.
        StackPanel emptyInfo = new() { VerticalAlignment = VerticalAlignment.Center };
        emptyInfo.Bind(Visual.IsVisibleProperty, new Binding("!HasImage"));
        emptyInfo.Children.Add(emptyTitle);
        emptyInfo.Children.Add(CreateText("A *.bin file from your computer", "text-row-detail"));
        Grid.SetColumn(emptyInfo, 1);

        // The file name sits in the star column. Trimming it with an ellipsis keeps a long name
        // from pushing the hint column aside.
        TextBlock fileName = CreateBoundText("FileName", "label");
        fileName.FontSize = 20;
        fileName.TextTrimming = TextTrimming.CharacterEllipsis;

        TextBlock separator = CreateText("·", "text-row-detail");
        // The dot separator appears only when FileDateText is neither null nor empty. This
        // avoids a trailing "·" after the size.
        separator.Bind(Visual.IsVisibleProperty, new Binding("FileDateText") { Converter = StringConverters.IsNotNullOrEmpty });

        StackPanel fileDetails = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        fileDetails.Children.Add(CreateBoundText("FileSizeText", "text-row-detail"));
        fileDetails.Children.Add(separator);
        fileDetails.Children.Add(CreateBoundText("FileDateText", "text-row-detail"));

        StackPanel loadedInfo = new() { VerticalAlignment = VerticalAlignment.Center };
        loadedInfo.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
        loadedInfo.Children.Add(fileName);
        loadedInfo.Children.Add(fileDetails);
        Grid.SetColumn(loadedInfo, 1);

        // CHANGE and BROWSE share column 2 with opposite HasImage bindings, the same pattern as
        // the two info stacks. Only the hint that matches the panel state shows.
        TextBlock changeHint = CreateText("CHANGE", "text-caption");
        changeHint.VerticalAlignment = VerticalAlignment.Center;
        changeHint.SetValue(TextBlock.ForegroundProperty, Resource("6_1_WHITE"));
        changeHint.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
        Grid.SetColumn(changeHint, 2);

        TextBlock browseHint = CreateText("BROWSE", "text-caption");
        browseHint.VerticalAlignment = VerticalAlignment.Center;
        browseHint.SetValue(TextBlock.ForegroundProperty, Resource("1_1_Primary"));
        browseHint.Bind(Visual.IsVisibleProperty, new Binding("!HasImage"));
        Grid.SetColumn(browseHint, 2);

        Grid buttonContent = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 16
        };
        buttonContent.Children.Add(chipIcon);
        buttonContent.Children.Add(emptyInfo);
        buttonContent.Children.Add(loadedInfo);
        buttonContent.Children.Add(changeHint);
        buttonContent.Children.Add(browseHint);

        Button fileButton = new() { Content = buttonContent };
        fileButton.Classes.Add("button-file");
        // The "loaded" class follows HasImage and switches the button to the loaded styles
        // added in AddFileButtonStyles.
        fileButton.BindClass("loaded", new Binding("HasImage"), null);
        // The whole file area is a single button, so clicking anywhere on it (icon, text or hint)
        // runs SelectFileCommand.
        fileButton.Bind(Button.CommandProperty, new Binding("SelectFileCommand"));
        ToolTip.SetTip(fileButton, "Select a firmware image (*.bin)");

        StackPanel stack = new() { Spacing = 10 };
        stack.Children.Add(CreateText("FIRMWARE IMAGE", "text-headline"));
        stack.Children.Add(fileButton);

        Border panel = new() { Child = stack };
        panel.Classes.Add("panel");
        return panel;
    }

    /// <summary>
    /// The icon SVG is loaded from the application's embedded assets. The Css string overrides the
    /// fill of elements with class main in that file.
    /// </summary>
    private Control BuildHelpBanner()
    {
        Image icon = new()
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Top,
            Source = new SvgImage
            {
                Source = SvgSource.Load("/Assets/Gfx/_Icon_Info.svg", new Uri("avares://LanteTra/")),
                Css = ".main { fill: #DECE68; }"
            }
        };
        Grid.SetColumn(icon, 0);

        StackPanel text = new() { Spacing = 4 };
        text.Children.Add(CreateText("BEFORE YOU START", "banner-title"));
        text.Children.Add(CreateText("Keep the IP-Tester connected and powered during the whole update. After the transfer it installs the image and restarts by itself; do not unplug it until it is back online.", "banner-text"));
        Grid.SetColumn(text, 1);

        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };
        grid.Children.Add(icon);
        grid.Children.Add(text);

        Border banner = new() { Child = grid };
        banner.Classes.Add("banner");
        banner.Classes.Add("banner-help");
        return banner;
    }

    /// <summary>
    /// Static because it reads no instance resources. Its command and class bindings resolve
    /// through the data context the buttons inherit once they are placed in the page.
    /// </summary>
    private static Control BuildActionButtons()
    {
        TextBlock startText = new() { Text = "START UPDATE", VerticalAlignment = VerticalAlignment.Center };
        StackPanel startContent = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The start icon has no size set, so it takes its geometry's own 14 by 14 bounds. The stop
        // square is given 12 by 12, which matches its geometry.
        startContent.Children.Add(new Path { Data = Geometry.Parse("M 7,0 L 14,7 H 9.5 V 14 H 4.5 V 7 H 0 Z") });
        startContent.Children.Add(startText);

        Button startButton = new() { Content = startContent };
        startButton.Classes.Add("button-run");
        startButton.Classes.Add("button-run-start");
        startButton.Bind(Button.CommandProperty, new Binding("StartUpdateCommand"));
        Grid.SetColumn(startButton, 0);

        TextBlock cancelText = new() { Text = "CANCEL", VerticalAlignment = VerticalAlignment.Center };
        StackPanel cancelContent = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        cancelContent.Children.Add(new Path { Data = Geometry.Parse("M 0,0 H 12 V 12 H 0 Z"), Width = 12, Height = 12 });
        cancelContent.Children.Add(cancelText);

        Button cancelButton = new() { Content = cancelContent };
        cancelButton.Classes.Add("button-run");
        cancelButton.Classes.Add("button-run-stop");
        // "armed" follows IsUpdating. Whether either button can be clicked follows the CanExecute
        // of its bound command, as with any Button command binding.
        cancelButton.BindClass("armed", new Binding("IsUpdating"), null);
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelUpdateCommand"));
        Grid.SetColumn(cancelButton, 1);

        // Start takes the remaining width and cancel a fixed 150, separated by 10.
        Grid actions = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,150"),
            ColumnSpacing = 10
        };
        actions.Children.Add(startButton);
        actions.Children.Add(cancelButton);
        return actions;
    }

    private Control BuildStepsPanel()
    {
        TextBlock title = CreateText("UPDATE STEPS", "text-headline");
        Grid.SetRow(title, 0);

        // The template ignores both the item and the name scope and builds a fresh row for each
        // IpTesterFirmwareStep. The row's bindings pick up the item through the DataContext of the
        // container that the ItemsControl creates.
        ItemsControl steps = new()
        {
            ItemTemplate = new FuncDataTemplate<IpTesterFirmwareStep>((_, _) => BuildStepItem())
        };
        // Bound rather than assigned, so replacing Steps on the view model swaps the whole list.
        // Changes inside a single step reach its row through that row's own bindings.
        steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steps"));

        ScrollViewer scroller = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = steps
        };
        Grid.SetRow(scroller, 1);

        Grid grid = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 18
        };
        grid.Children.Add(title);
        grid.Children.Add(scroller);

        Border panel = new()
        {
            Padding = new Thickness(20, 16, 20, 16),
            Child = grid
        };
        panel.Classes.Add("panel");
        return panel;
    }
    /// <summary>The IP-Tester style sheet the page shares with the other sections.</summary>
    private static IStyle CreateSharedStyles() =>
        new StyleInclude(new Uri("avares://LanteTra/")) { Source = new Uri("avares://LanteTra/UI/Pages/IpTester/IpTesterStyles.axaml") };

    /// <summary>One step row: a numbered dot (check when done, cross when failed), title, detail and progress.</summary>
    private static Control BuildStepItem()
    {
        // All three children share one Panel cell and draw on top of each other, centred by the
        // step-dot descendant rules. Their visibility bindings decide which one shows.
        Border dot = new() { Child = new Panel { Children = { CreateBoundText("Number"), CreateStepMark("M 0,5 L 4.5,9.5 L 13,0.5", "IsDone"), CreateStepMark("M 0,0 L 10,10 M 10,0 L 0,10", "IsFailed") } } };
        dot.Classes.Add("step-dot");
        dot.BindClass("active", new Binding("IsActive"), null);
        dot.BindClass("done", new Binding("IsDone"), null);
        dot.BindClass("failed", new Binding("IsFailed"), null);
        ((Panel)dot.Child).Children[0].Bind(Visual.IsVisibleProperty, new Binding("ShowNumber"));

        TextBlock title = CreateBoundText("Title", "step-title");
        title.BindClass("pending", new Binding("IsPending"), null);
        TextBlock detail = CreateBoundText("Detail", "step-detail");
        detail.BindClass("pending", new Binding("IsPending"), null);
        detail.BindClass("failed", new Binding("IsFailed"), null);
        // Uses the same 0 to 100 range as the page progress bar and is visible only while
        // ShowProgress is true.
        ProgressBar progress = new() { Minimum = 0, Maximum = 100, Margin = new Thickness(0, 8, 0, 0) };
        progress.Classes.Add("progress-thin");
        progress.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        progress.Bind(Visual.IsVisibleProperty, new Binding("ShowProgress"));

        // The bottom margin of 18 separates consecutive rows in the list.
        StackPanel texts = new() { Spacing = 1, Margin = new Thickness(0, 4, 0, 18), Children = { title, detail, progress } };
        Grid.SetColumn(texts, 1);
        // The 42-wide first column holds the 32 dot with room to spare. The texts start after a
        // further 16 in the star column.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("42,*"), ColumnSpacing = 16, Children = { dot, texts } };
    }

    /// <summary>
    /// Both marks are fitted into a 13 by 10 box with uniform scaling. The check geometry is 13
    /// wide and 9 high, so its scale is min(13/13, 10/9) = 1. The 10 by 10 cross gets min(1.3, 1) =
    /// 1, so neither mark is stretched out of shape.
    /// </summary>
    private static Path CreateStepMark(string data, string isVisiblePath)
    {
        Path mark = new() { Data = Geometry.Parse(data), Width = 13, Height = 10, Stretch = Stretch.Uniform };
        mark.Bind(Visual.IsVisibleProperty, new Binding(isVisiblePath));
        return mark;
    }
}
