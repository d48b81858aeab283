/*
 * Builds the whole presets screen in code rather than markup. The layout has a header with a
 * toolbar and cloud status, then a library table and an IP-Tester table side by side with a
 * transfer column between them, and a detail drawer layered over both tables. Controls are wired
 * to the view model through string-path bindings made by the shared Bind helper, so the view
 * itself holds almost no logic. InitializeComponent assembles the tree, which assigns LibraryList
 * and DrawerBackdrop, and only then registers those two in a name scope. OnViewModelChanged moves
 * the LibraryItems subscription from the old view model to the new one, and the two change
 * handlers only ask the library list to re-measure.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using LanteTra.UserControls;
using LanteTra.ViewModels;

namespace LanteTra.Views;

public partial class IpTesterPresetsView : ViewBase<IpTesterPresetsViewModel>
{
    /// <summary>
    /// CSS handed to each SvgImage to recolour the elements with class "main": white for the
    /// toolbar icons, the accent blue for the drawer's close arrow.
    /// </summary>
    private const string WhiteIconCss = ".main { fill: #FFFFFF; }";
    private const string AccentIconCss = ".main { fill: #0096FF; }";
    private const string SelectAllToolTip = "Check all presets shown";

    /// <summary>
    /// Base for the "/Assets/..." paths given to CreateSvg, so they resolve to assets embedded in
    /// this application.
    /// </summary>
    private static readonly Uri AssetBaseUri = new("avares://LanteTra/");

    /// <summary>
    /// Declared with null! and assigned only while BuildLibraryPanel runs, so code that can run
    /// earlier has to check it for null.
    /// </summary>
    private ListBox LibraryList = null!;
    private Border DrawerBackdrop = null!;

    /// <summary>
    /// Unsubscribing from the old collection stops a replaced view model from still triggering
    /// re-measures of this view; the base call comes after the handler has moved.
    /// </summary>
    protected override void OnViewModelChanged(IpTesterPresetsViewModel? oldViewModel, IpTesterPresetsViewModel? newViewModel)
    {
        if (oldViewModel != null)
        {
            oldViewModel.LibraryItems.CollectionChanged -= OnLibraryItemsChanged;
        }

        if (newViewModel != null)
        {
            newViewModel.LibraryItems.CollectionChanged += OnLibraryItemsChanged;
        }

        base.OnViewModelChanged(oldViewModel, newViewModel);
    }

    /// <summary>
    /// Forces the library list to lay out again so its rows pick up new column widths. The null
    /// check covers a call that arrives before InitializeComponent has built the list.
    /// </summary>
    private void OnTableColumnWidthsChanged(object? sender, EventArgs e)
    {
        if (LibraryList != null)
        {
            LibraryList.InvalidateMeasure();
        }
    }

    /// <summary>
    /// Only the library list is re-measured when LibraryItems changes; the device list is not touched
    /// by this handler.
    /// </summary>
    private void OnLibraryItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // LibraryList is still null if the collection changes before the layout has been built.
        if (LibraryList != null)
        {
            LibraryList.InvalidateMeasure();
        }
    }

    /// <summary>
    /// Builds the visual tree and name scope for the view; AddStyles runs first so the local styles
    /// are in place before the children are created.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;

        root.Children.Add(BuildHeader());

        var content = new Panel { Margin = new Thickness(20, 26, 20, 20) };
        Grid.SetRow(content, 1);
        root.Children.Add(content);

        var tables = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        tables.Children.Add(BuildLibraryPanel());
        tables.Children.Add(BuildTransferColumn());
        tables.Children.Add(BuildDevicePanel());
        content.Children.Add(tables);

        content.Children.Add(BuildDrawer());

        var nameScope = new NameScope();
        nameScope.Register("LibraryList", LibraryList);
        nameScope.Register("DrawerBackdrop", DrawerBackdrop);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The styles are added to this view's own Styles, so they affect only controls inside this
    /// view.
    /// </summary>
    private void AddStyles()
    {
        var transferButton = new Style(x => x.OfType<Button>().Class("button-pill").Class("button-transfer"));
        transferButton.Setters.Add(new Setter(Layoutable.WidthProperty, 64d));
        transferButton.Setters.Add(new Setter(Layoutable.HeightProperty, 64d));
        transferButton.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        // A corner radius of 32 on a 64 by 64 button is half its side, which turns the pill into a
        // circle.
        transferButton.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(32)));
        transferButton.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        Styles.Add(transferButton);

        // The descendant selector reaches the count TextBlock that CreateTransferButton places
        // inside the button content.
        var transferButtonText = new Style(x => x.OfType<Button>().Class("button-pill").Class("button-transfer").Descendant().OfType<TextBlock>());
        transferButtonText.Setters.Add(new Setter(TextBlock.FontFamilyProperty, FindStaticResource("Helvetica97BlackCondensed")));
        transferButtonText.Setters.Add(new Setter(TextBlock.FontSizeProperty, 15d));
        transferButtonText.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        Styles.Add(transferButtonText);

        // Matches captions only when both classes are present, which CreateTransferCaption always
        // adds together.
        var transferCaption = new Style(x => x.OfType<TextBlock>().Class("text-caption").Class("text-caption-transfer"));
        transferCaption.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12d));
        transferCaption.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        transferCaption.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        Styles.Add(transferCaption);

        var tableFooter = new Style(x => x.OfType<Border>().Class("table-footer"));
        // Opaque dark grey drawn only on the top edge (thickness 0,1,0,0), separating the footer
        // from the list above it.
        tableFooter.Setters.Add(new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF333333)));
        tableFooter.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)));
        tableFooter.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(16, 10, 16, 10)));
        Styles.Add(tableFooter);
    }

    private Control BuildHeader()
    {
        // Title and toolbar take their natural width, and the star column gives the rest to the
        // status panel, which aligns right within it.
        var header = new Grid
        {
            Margin = new Thickness(20, 20, 20, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 4
        };

        var title = new TextBlock { Text = "PRESETS", VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("text-headline-primary");
        header.Children.Add(title);

        var toolbar = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(toolbar, 1);
        // The "!" prefix in a binding path negates the bool, so New Preset is enabled only while
        // Workspace.IsBusy is false. Import passes null and gets no IsEnabled binding at all.
        toolbar.Children.Add(CreateToolbarButton("New Preset", "Create a new custom preset", "/Assets/Gfx/Icon_Template_Add.svg", "NewPresetCommand", "!Workspace.IsBusy"));
        toolbar.Children.Add(CreateToolbarButton("Import", "Import custom presets from a file", "/Assets/Gfx/Icon_Template_Import.svg", "ImportCommand", null));
        toolbar.Children.Add(CreateToolbarButton("Reload IP-Tester", "Read the presets from the IP-Tester again", "/Assets/Gfx/_Icon_Update_PC.svg", "ReloadDeviceCommand", "Workspace.CanUseDevice"));
        toolbar.Children.Add(CreateToolbarButton("Check Cloud", "Check the NORVEL cloud for new presets", "/Assets/Gfx/Icon_Internet_New.svg", "RefreshCloudCommand", "!Workspace.IsBusy"));
        header.Children.Add(toolbar);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 2);

        // The two dots are bound to opposite values of Workspace.IsCloudOffline, so only one of
        // them is visible at a time; the second carries the "differs" class.
        var inSyncDot = CreateDot(false);
        Bind(inSyncDot, Visual.IsVisibleProperty, "!Workspace.IsCloudOffline");
        status.Children.Add(inSyncDot);

        var differsDot = CreateDot(true);
        Bind(differsDot, Visual.IsVisibleProperty, "Workspace.IsCloudOffline");
        status.Children.Add(differsDot);

        var statusText = new TextBlock { FontSize = 16 };
        statusText.Classes.Add("text-muted");
        Bind(statusText, TextBlock.TextProperty, "Workspace.LibrarySourceText");
        status.Children.Add(statusText);

        header.Children.Add(status);
        return header;
    }

    private Control BuildLibraryPanel()
    {
        // Rows from top to bottom: header, filter tabs with search, list (taking the rest of the
        // height), footer.
        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };

        var note = new TextBlock { Text = "NORVEL and custom presets of this app" };
        body.Children.Add(CreateTableHeader("LIBRARY", note));

        var filter = new StackPanel { Margin = new Thickness(16, 12, 16, 8), Spacing = 10 };
        Grid.SetRow(filter, 1);

        // The template builds a new control for each filter option, and that control binds against
        // the option as its DataContext.
        var filterTabs = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<IpTesterPresetFilterOption>((_, _) => BuildFilterOptionTemplate())
        };
        filterTabs.Classes.Add("tabs");
        Bind(filterTabs, ItemsControl.ItemsSourceProperty, "LibraryFilters");
        // TwoWay, so clicking a tab writes the chosen filter back to SelectedLibraryFilter.
        Bind(filterTabs, SelectingItemsControl.SelectedItemProperty, "SelectedLibraryFilter", BindingMode.TwoWay);
        filter.Children.Add(filterTabs);

        filter.Children.Add(CreateSearchRow("LibraryAllChecked", "Search name, product or article number", "LibrarySearch"));
        body.Children.Add(filter);

        var listArea = new Panel();
        Grid.SetRow(listArea, 2);

        // Kept in a field so the change handlers can re-measure it, and named to match its
        // name-scope registration.
        LibraryList = CreatePresetList("LibraryItems", "SelectedLibraryItem",
            new FuncDataTemplate<IpTesterPresetItem>((_, _) => BuildLibraryPresetTemplate()));
        LibraryList.Name = "LibraryList";
        listArea.Children.Add(LibraryList);

        // Shares the list's Panel cell, so the message is drawn over the empty list while
        // HasNoLibraryItems is true.
        var emptyText = CreateEmptyText("HasNoLibraryItems");
        emptyText.Text = "No preset matches the filter.";
        listArea.Children.Add(emptyText);
        body.Children.Add(listArea);

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8
        };

        // The legend sits in the star column and wraps if the two buttons leave it little width.
        var legend = new WrapPanel { ItemSpacing = 14, VerticalAlignment = VerticalAlignment.Center };
        legend.Children.Add(CreateLegendEntry(false, "on IP-Tester"));
        legend.Children.Add(CreateLegendEntry(true, "different values"));
        footer.Children.Add(legend);

        // The button label comes from LibraryExportText through the content binding rather than
        // from fixed text.
        var editButton = CreatePillButton("LibraryExportText", "CanExportLibrary", "ExportLibraryCommand", false, "Exports the checked presets, or all custom presets, to a file.");
        Grid.SetColumn(editButton, 1);
        footer.Children.Add(editButton);

        var deleteButton = CreatePillButton("DeleteLibraryText", "CanDeleteLibraryChecked", "DeleteLibraryCheckedCommand", true,
            "Deletes the checked custom presets. NORVEL presets cannot be deleted.");
        Grid.SetColumn(deleteButton, 2);
        footer.Children.Add(deleteButton);

        var footerBorder = CreateTableFooter(footer);
        Grid.SetRow(footerBorder, 3);
        body.Children.Add(footerBorder);

        var panel = CreatePanelBorder(body);
        Grid.SetColumn(panel, 0);
        return panel;
    }

    private Control BuildTransferColumn()
    {
        // The fixed width of 104 is what sizes the Auto column between the two tables.
        var column = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            Width = 104
        };
        Grid.SetColumn(column, 1);

        // The arrow points right, toward the IP-Tester panel in column 2. The label binds to
        // LibraryCheckedCount, so the button shows how many library presets are checked.
        column.Children.Add(CreateTransferButton(true, "CanTransferChecked", "TransferCheckedCommand",
            "Transfer the checked library presets to the IP-Tester",
            "M 0,6 H 12 V 0 L 21,9 L 12,18 V 12 H 0 Z", "LibraryCheckedCount"));
        column.Children.Add(CreateTransferCaption("TO\nIP-TESTER"));

        // Empty border used only as a 24-pixel gap between the two transfer groups.
        column.Children.Add(new Border { Height = 24 });

        // The same arrow mirrored to point left, toward the library panel; its count comes from
        // DeviceCheckedCount.
        column.Children.Add(CreateTransferButton(false, "CanCopyChecked", "CopyCheckedCommand",
            "Copy the checked IP-Tester presets into the library as custom presets",
            "M 21,6 H 9 V 0 L 0,9 L 9,18 V 12 H 21 Z", "DeviceCheckedCount"));
        column.Children.Add(CreateTransferCaption("TO\nLIBRARY"));

        return column;
    }

    private Control BuildDevicePanel()
    {
        // Same layout as the library panel, plus an extra Auto row for the capacity bar under the
        // header.
        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };

        var presetCount = new TextBlock();
        // StringFormat appends the unit, so a CapacityText of "12 / 50" is shown as "12 / 50
        // presets".
        Bind(presetCount, TextBlock.TextProperty, "Workspace.CapacityText", stringFormat: "{0} presets");
        ToolTip.SetTip(presetCount, "Presets stored on the IP-Tester / maximum");
        body.Children.Add(CreateTableHeader("IP-TESTER", presetCount));

        // The range is 0 to 1, so Workspace.CapacityFraction is read as a fraction, where 0.5 fills half the
        // bar.
        var progress = new ProgressBar { Minimum = 0, Maximum = 1 };
        progress.Classes.Add("progress-thin");
        Grid.SetRow(progress, 1);
        Bind(progress, RangeBase.ValueProperty, "Workspace.CapacityFraction");
        body.Children.Add(progress);

        var search = CreateSearchRow("DeviceAllChecked", "Search on the IP-Tester", "DeviceSearch");
        // The margin is set here because CreateSearchRow sets none; on the library side the
        // surrounding filter StackPanel supplies it.
        search.Margin = new Thickness(16, 12, 16, 8);
        Grid.SetRow(search, 2);
        body.Children.Add(search);

        var listArea = new Panel();
        Grid.SetRow(listArea, 3);

        // This list is not kept in a field or added to the name scope, so only the library list
        // can be re-measured from code.
        listArea.Children.Add(CreatePresetList("DeviceItems", "SelectedDeviceItem",
            new FuncDataTemplate<IpTesterPresetItem>((_, _) => BuildDevicePresetTemplate())));

        var emptyText = CreateEmptyText("HasNoDeviceItems");
        // Unlike the library's fixed message, the empty text here comes from the view model
        // through DeviceEmptyText.
        Bind(emptyText, TextBlock.TextProperty, "DeviceEmptyText");
        listArea.Children.Add(emptyText);
        body.Children.Add(listArea);

        // The star column lets the long legend wrap beside the single delete button.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };

        var legend = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "NORVEL = released values · MODIFIED = NORVEL name, other values · CUSTOM / UNKNOWN = not released"
        };
        legend.Classes.Add("text-muted");
        footer.Children.Add(legend);

        var deleteButton = CreatePillButton("DeleteDeviceText", "CanDeleteDeviceChecked", "DeleteDeviceCheckedCommand", true,
            "Delete the checked presets from the IP-Tester");
        Grid.SetColumn(deleteButton, 1);
        footer.Children.Add(deleteButton);

        var footerBorder = CreateTableFooter(footer);
        Grid.SetRow(footerBorder, 4);
        body.Children.Add(footerBorder);

        var panel = CreatePanelBorder(body);
        Grid.SetColumn(panel, 2);
        return panel;
    }

    private Control BuildDrawer()
    {
        var drawer = new Panel();
        // The drawer, backdrop included, is shown only while IsDetailOpen is true.
        Bind(drawer, Visual.IsVisibleProperty, "IsDetailOpen");

        // Alpha 0xB3 (179 of 255, about 70%) dims the tables behind the sheet.
        DrawerBackdrop = new Border
        {
            Name = "DrawerBackdrop",
            Background = new ImmutableSolidColorBrush(0xB3000000)
        };
        drawer.Children.Add(DrawerBackdrop);

        // The sheet is right-aligned at a fixed 580 width. A brush lookup that fails, or finds
        // something other than an IBrush, becomes null through the "as" cast.
        var sheet = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 580,
            Background = FindStaticResource("DEVICE_PROPERTIES_PANEL") as IBrush,
            BorderBrush = FindStaticResource("DEVICE_TREE_LIGHT_GREY") as IBrush,
            BorderThickness = new Thickness(1, 0, 0, 0),
            BoxShadow = BoxShadows.Parse("-12 0 32 0 #A0000000"),
            Padding = new Thickness(20, 12, 20, 20)
        };

        var sheetBody = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 12
        };

        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var title = new TextBlock { Text = "PRESET", VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("text-headline-primary");
        titleRow.Children.Add(title);

        var closeButton = new Button
        {
            Padding = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Image
            {
                Width = 20,
                Height = 20,
                Source = CreateSvg("/Assets/Gfx/Icon_Arrow_Right.svg", AccentIconCss)
            }
        };
        closeButton.Classes.Add("button-base");
        Grid.SetColumn(closeButton, 1);
        // Bound to CloseDetailCommand; closing the drawer is left to the view model, presumably by
        // clearing IsDetailOpen.
        Bind(closeButton, Button.CommandProperty, "CloseDetailCommand");
        ToolTip.SetTip(closeButton, "Close");
        titleRow.Children.Add(closeButton);

        sheetBody.Children.Add(titleRow);

        var editor = new IpTesterPresetEditorView();
        Grid.SetRow(editor, 1);
        // The editor's DataContext is bound to the Editor property, so the editor view works
        // against its own object instead of this view model.
        Bind(editor, DataContextProperty, "Editor");
        sheetBody.Children.Add(editor);

        sheet.Child = sheetBody;
        drawer.Children.Add(sheet);
        return drawer;
    }

    /// <summary>
    /// Static helper that builds a toolbar button with a white-recoloured SVG icon, its command
    /// binding and, only when a path is given, an IsEnabled binding.
    /// </summary>
    private static ImageTextButton CreateToolbarButton(string text, string toolTip, string iconPath, string commandPath, string? isEnabledPath)
    {
        var button = new ImageTextButton
        {
            Text = text,
            ImageSource = CreateSvg(iconPath, WhiteIconCss)
        };
        button.Classes.Add("button-toolbar");
        if (isEnabledPath != null)
        {
            Bind(button, InputElement.IsEnabledProperty, isEnabledPath);
        }
        Bind(button, Button.CommandProperty, commandPath);
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    private static Border CreatePanelBorder(Control child)
    {
        var border = new Border { Padding = new Thickness(0), Child = child };
        border.Classes.Add("panel");
        return border;
    }

    /// <summary>
    /// Takes a TextBlock from the caller so the right-hand note can hold fixed text or a bound one,
    /// as in the IP-Tester capacity count; the note is given the "table-note" class here.
    /// </summary>
    private static Border CreateTableHeader(string title, TextBlock note)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var titleText = new TextBlock { Text = title };
        titleText.Classes.Add("table-title");
        row.Children.Add(titleText);

        note.Classes.Add("table-note");
        Grid.SetColumn(note, 1);
        row.Children.Add(note);

        var header = new Border { Padding = new Thickness(16, 9, 16, 9), Child = row };
        header.Classes.Add("table-header-row");
        return header;
    }

    private static Border CreateTableFooter(Control child)
    {
        var footer = new Border { Child = child };
        footer.Classes.Add("table-footer");
        return footer;
    }

    /// <summary>
    /// Builds the select-all checkbox and the search box used by both tables, each bound two-way to
    /// the paths the caller passes in.
    /// </summary>
    private static Grid CreateSearchRow(string allCheckedPath, string placeholder, string searchTextPath)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };

        var selectAll = new CheckBox();
        selectAll.Classes.Add("check");
        selectAll.Classes.Add("check-bare");
        // TwoWay, so ticking the box writes to the all-checked property, and changes made by the
        // view model show back in the box.
        Bind(selectAll, ToggleButton.IsCheckedProperty, allCheckedPath, BindingMode.TwoWay);
        Bind(selectAll, InputElement.IsEnabledProperty, "!Workspace.IsBusy");
        ToolTip.SetTip(selectAll, SelectAllToolTip);
        row.Children.Add(selectAll);

        var searchBox = new TextBox
        {
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = placeholder
        };
        searchBox.Classes.Add("input");
        Grid.SetColumn(searchBox, 1);
        Bind(searchBox, TextBox.TextProperty, searchTextPath, BindingMode.TwoWay);
        row.Children.Add(searchBox);

        return row;
    }

    /// <summary>
    /// Used for both tables; both lists share the single IsListEnabled binding, so they are enabled
    /// or disabled together.
    /// </summary>
    private static ListBox CreatePresetList(string itemsPath, string selectedItemPath, IDataTemplate itemTemplate)
    {
        var list = new ListBox { ItemTemplate = itemTemplate };
        list.Classes.Add("table");
        Bind(list, ItemsControl.ItemsSourceProperty, itemsPath);
        Bind(list, SelectingItemsControl.SelectedItemProperty, selectedItemPath, BindingMode.TwoWay);
        Bind(list, InputElement.IsEnabledProperty, "IsListEnabled");
        return list;
    }

    private static TextBlock CreateEmptyText(string isVisiblePath)
    {
        var text = new TextBlock();
        text.Classes.Add("text-empty");
        Bind(text, Visual.IsVisibleProperty, isVisiblePath);
        return text;
    }

    /// <summary>
    /// The "differs" class is the only difference between the two kinds of dot, so their colours
    /// depend on the "dot-device" and "differs" styles alone.
    /// </summary>
    private static Ellipse CreateDot(bool differs)
    {
        var dot = new Ellipse { Width = 8, Height = 8 };
        dot.Classes.Add("dot-device");
        if (differs)
        {
            dot.Classes.Add("differs");
        }
        return dot;
    }

    private static StackPanel CreateLegendEntry(bool differs, string text)
    {
        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        entry.Children.Add(CreateDot(differs));

        var label = new TextBlock { Text = text };
        label.Classes.Add("text-muted");
        entry.Children.Add(label);
        return entry;
    }

    /// <summary>
    /// Label, enabled state and command all come from bindings; danger adds the
    /// "button-pill-danger" class, and the tooltip is set only when it is not null.
    /// </summary>
    private static Button CreatePillButton(string contentPath, string isEnabledPath, string commandPath, bool danger, string? toolTip)
    {
        var button = new Button();
        button.Classes.Add("button-pill");
        if (danger)
        {
            button.Classes.Add("button-pill-danger");
        }
        Bind(button, ContentControl.ContentProperty, contentPath);
        Bind(button, InputElement.IsEnabledProperty, isEnabledPath);
        Bind(button, Button.CommandProperty, commandPath);
        if (toolTip != null)
        {
            ToolTip.SetTip(button, toolTip);
        }
        return button;
    }

    /// <summary>
    /// The transfer button carries the "button-pill" and "button-transfer" classes, which match the
    /// circular styles added in AddStyles; primary adds "button-pill-primary".
    /// </summary>
    private static Button CreateTransferButton(bool primary, string isEnabledPath, string commandPath, string toolTip, string arrowData, string textPath)
    {
        var button = new Button();
        button.Classes.Add("button-pill");
        if (primary)
        {
            button.Classes.Add("button-pill-primary");
        }
        button.Classes.Add("button-transfer");
        Bind(button, InputElement.IsEnabledProperty, isEnabledPath);
        Bind(button, Button.CommandProperty, commandPath);
        ToolTip.SetTip(button, toolTip);

        var content = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(arrowData),
            Width = 20,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        var text = new TextBlock();
        Bind(text, TextBlock.TextProperty, textPath);
        content.Children.Add(text);

        button.Content = content;
        return button;
    }

    private static TextBlock CreateTransferCaption(string text)
    {
        var caption = new TextBlock { Text = text };
        caption.Classes.Add("text-caption");
        caption.Classes.Add("text-caption-transfer");
        return caption;
    }

    private static SvgImage CreateSvg(string path, string css)
    {
        return new SvgImage
        {
            Source = SvgSource.Load(path, AssetBaseUri),
            Css = css
        };
    }

    /// <summary>
    /// Looks the key up in the application's resources. It returns null when there is no current
    /// Application or when the key is not found, because value keeps its initial null in both
    /// cases.
    /// </summary>
    private static object? FindStaticResource(string key)
    {
        object? value = null;
        Application.Current?.TryFindResource(key, out value);
        return value;
    }

    /// <summary>
    /// Each binding path is resolved against the target's DataContext. Default mode uses the
    /// property's own default binding mode, and StringFormat is set only when one is given.
    /// </summary>
    private static void Bind(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default, string? stringFormat = null)
    {
        var binding = new Binding(path) { Mode = mode };
        if (stringFormat != null)
        {
            binding.StringFormat = stringFormat;
        }
        target.Bind(property, binding);
    }
}
