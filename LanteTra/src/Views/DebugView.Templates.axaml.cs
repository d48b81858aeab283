/*
 * Builds DebugView's item templates in code and keeps the log scroller pinned to its newest entry.
 * The log-line, device-row and icon-tile templates create fresh controls per item and get all data
 * through bindings against each item's DataContext. When the DataContext changes, the view moves
 * its CollectionChanged subscription to the new DebugViewModel's NfcBenchmarkLog, and each added
 * entry queues a scroll to the end.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using LanteTra.ViewModels;

namespace LanteTra.Views;

public partial class DebugView : UserControl
{
    /// <summary>
    /// The view model whose log is currently subscribed, kept so the handler can be detached when
    /// the DataContext changes.
    /// </summary>
    private DebugViewModel? _viewModel;

    /// <summary>
    /// A path-less Binding shows the log item itself as the text, and the font list falls back
    /// across platforms.
    /// </summary>
    public static readonly FuncDataTemplate<object> LogLineTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            FontFamily = new FontFamily("Consolas,Menlo,monospace")
        });

    public static readonly FuncDataTemplate<object> DeviceRowTemplate = new((_, _) =>
    {
        var row = new Border { Classes = { "row" } };
        // BindClass adds or removes the style class as the bound boolean changes, so selection and
        // disconnection are styled without converters.
        row.BindClass("row-selected", new Binding("IsSelected"), null);
        row.BindClass("row-disconnected", new Binding("IsDisconnected"), null);
        // The 2*,1*,1* columns split width 2:1:1, so a 400px row gives Name 200px and Address and
        // Value 100px each.
        row.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,1*,1*"),
            Children =
            {
                CreateLabel(0, "Name"),
                CreateLabel(1, "Address"),
                CreateLabel(2, "Value")
            }
        };
        return row;
    });

    public static readonly FuncTemplate<Panel?> TilesPanelTemplate = new(() => new WrapPanel());

    public static readonly FuncDataTemplate<object> IconTileTemplate = new((_, _) =>
    {
        // The SVG and bitmap visuals share the tile, and the IsSvg and IsBitmap bindings decide
        // which is shown.
        var svg = new Avalonia.Svg.Skia.Svg(new Uri("avares://LanteTra/UI/Pages/Debug/DebugView.axaml"))
        {
            Width = 64,
            Height = 64,
            [!Visual.IsVisibleProperty] = new Binding("IsSvg"),
            [!Avalonia.Svg.Skia.Svg.PathProperty] = new Binding("AssetPath")
        };
        var image = new Image
        {
            Width = 64,
            Height = 64,
            [!Visual.IsVisibleProperty] = new Binding("IsBitmap"),
            [!Image.SourceProperty] = new Binding("Bitmap")
        };
        var caption = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        return new StackPanel
        {
            Width = 140,
            Margin = new Thickness(8),
            Spacing = 6,
            Children = { svg, image, caption }
        };
    });

    /// <summary>
    /// Makes a "label"-styled TextBlock bound to the given property path and places it in the given
    /// grid column.
    /// </summary>
    private static TextBlock CreateLabel(int column, string path)
    {
        var label = new TextBlock
        {
            Classes = { "label" },
            [!TextBlock.TextProperty] = new Binding(path)
        };
        Grid.SetColumn(label, column);
        return label;
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The old view model is detached first so its log stops calling this view after the
        // switch.
        if (_viewModel != null) _viewModel.NfcBenchmarkLog.CollectionChanged -= OnLogChanged;
        _viewModel = DataContext as DebugViewModel;
        if (_viewModel != null)
        {
            _viewModel.NfcBenchmarkLog.CollectionChanged += OnLogChanged;
            LogScroll.ScrollToEnd();
        }
    }

    private void OnLogChanged(object? s, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            // Posting defers the scroll to the UI dispatcher instead of running it inside the
            // change notification; removals and resets don't scroll.
            Dispatcher.UIThread.Post(() => LogScroll.ScrollToEnd());
        }
    }
}
