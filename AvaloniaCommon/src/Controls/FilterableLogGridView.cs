/*
 * Shows log items in a TreeDataGrid below a row of text boxes, one per entry in
 * LogGridView.FilterColumns, and filters the items in memory by case-insensitive substring match.
 * Setting LogModel pushes the new collection through SourceChanged, and OnSourceChanged then
 * copies it into a SourceList on the main-thread scheduler and mirrors its later changes. The
 * SourceList feeds a DynamicData pipeline whose predicate is rebuilt from the box texts, and the
 * grid reads the filtered result. Dispose ends the mirroring subscription and the pipeline.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Core;
using DynamicData;
using DynamicData.Binding;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace AvaloniaCommon.Controls;

/// <summary>
/// A log grid view with per-column filter text boxes stacked above the grid.
/// Filtering is performed in-memory via DynamicData.
/// </summary>
public class FilterableLogGridView : ReactiveUserControl<ObservableCollection<ILogItem>>, IDisposable
{
    private ObservableCollection<ILogItem> SourceCollection;

    public ObservableCollection<ILogItem> LogModel
    {
        get => SourceCollection;
        set
        {
            // Assigning the same reference again sends no notification, so the list is not cleared
            // and reloaded.
            if (value == SourceCollection) return;
            SourceCollection = value;
            SourceChanged.OnNext(value);
        }
    }

    public Subject<ObservableCollection<ILogItem>> SourceChanged = new();
    private readonly SourceList<ILogItem> SourceList = new();
    private readonly ReadOnlyObservableCollection<ILogItem> FilteredItems;
    private readonly CompositeDisposable Disposables = new();
    private IDisposable? SourceSubscription;

    private readonly TextBox[] FilterBoxes;

    public FilterableLogGridView()
    {
        FilterBoxes = LogGridView.FilterColumns
            .Select(col => new TextBox { Watermark = col.Header, MinWidth = 60 })
            .ToArray();

        var filterPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(4)
        };
        foreach (var box in FilterBoxes)
            filterPanel.Children.Add(box);

        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        content.Children.Add(filterPanel);
        Grid.SetRow(filterPanel, 0);

        // CombineLatest yields one list of texts whose index i matches column i, and null text
        // becomes empty so BuildFilter can test Length. Throttle waits 150 ms after the last
        // change and emits on a background scheduler, so ObserveOn returns to the main-thread
        // scheduler before the predicate is used.
        var predicate = FilterBoxes
            .Select(box => box.GetObservable(TextBox.TextProperty)
                .Select(t => t ?? ""))
            .CombineLatest()
            .Throttle(TimeSpan.FromMilliseconds(150))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(BuildFilter);

        SourceList.Connect()
            .Filter(predicate)
            .Bind(out FilteredItems)
            .Subscribe()
            .DisposeWith(Disposables);

        var grid = new TreeDataGrid
        {
            Source = LogGridView.CreateLogModel(FilteredItems)
        };
        Grid.SetRow(grid, 1);
        content.Children.Add(grid);
        Content = content;

        SourceChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnSourceChanged)
            .DisposeWith(Disposables);
    }

    private Func<ILogItem, bool> BuildFilter(IList<string> texts)
    {
        // Columns with empty text are dropped. With texts ["", "err"], only the second column is
        // kept, and an item passes when its value contains "err" in any letter case, such as
        // "ERROR".
        var filters = LogGridView.FilterColumns
            .Select((col, i) => (Text: texts[i], col.Getter))
            .Where(f => f.Text.Length > 0)
            .ToArray();

        // When every box is empty, every item passes.
        if (filters.Length == 0)
            return _ => true;

        return item => filters.All(f =>
            f.Getter(item).Contains(f.Text, StringComparison.OrdinalIgnoreCase));
    }

    private void OnSourceChanged(ObservableCollection<ILogItem>? source)
    {
        // The old subscription is disposed before the clear, so changes from the previous
        // collection no longer reach the list.
        SourceSubscription?.Dispose();
        SourceList.Clear();
        if (source is not null)
        {
            SourceList.AddRange(source);
            SourceSubscription = source.ToObservableChangeSet().Subscribe(changes =>
            {
                // Applying each batch inside one Edit sends one change set downstream, so the
                // filter runs once per batch.
                SourceList.Edit(list =>
                {
                    foreach (var c in changes)
                    {
                        switch (c.Reason)
                        {
                            case ListChangeReason.Add:
                                list.Add(c.Item.Current);
                                break;
                            case ListChangeReason.Clear:
                                list.Clear();
                                break;
                            case ListChangeReason.Remove:
                                list.Remove(c.Item.Current);
                                break;
                        }
                    }
                });
            });
        }
    }

    /// <summary>
    /// The source subscription is ended first, so no change can reach the SourceList after it is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        SourceSubscription?.Dispose();
        SourceList.Dispose();
        Disposables.Dispose();
    }

    public static readonly DirectProperty<FilterableLogGridView, ObservableCollection<ILogItem>?> LogModelProperty =
        AvaloniaProperty.RegisterDirect<FilterableLogGridView, ObservableCollection<ILogItem>?>(
            nameof(LogModel),
            x => x.LogModel,
            (x, v) => x.LogModel = v!);
}
