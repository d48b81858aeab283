/*
 * Shows a collection of log items as a tree grid and rebuilds the grid whenever a different
 * collection is assigned. Setting LogModel, either directly or through LogModelProperty, stores
 * the collection and pushes it into LogModelChanged. The constructor's subscription then calls
 * OnViewModelChanged, which builds a fresh source from CreateLogModel and replaces the control's
 * content. Dispose ends that subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Core;

namespace AvaloniaCommon.Controls;

using Core.Ext;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Avalonia;

public class LogGridView : ReactiveUserControl<ObservableCollection<ILogItem>>, IDisposable
{
    protected ObservableCollection<ILogItem> ActiveLogModel;
    protected TreeDataGrid LogDataGrid;

    public static HierarchicalTreeDataGridSource<ILogItem> CreateLogModel(ObservableCollection<ILogItem> c)
    {
        // The cast selects the IEnumerable overload; without it, overload resolution would pick
        // this method again and recurse forever.
        return CreateLogModel((IEnumerable<ILogItem>)c);
    }

    public static HierarchicalTreeDataGridSource<ILogItem> CreateLogModel(IEnumerable<ILogItem> c)
    {
        var items = new HierarchicalTreeDataGridSource<ILogItem>(c);

        // The first column both shows the log type and holds the expander, whose children come
        // from each item's SubMessagesObservable, so nested messages appear as child rows.
        items.Columns.Add(new HierarchicalExpanderColumn<ILogItem>(
            new TextColumn<ILogItem, LogType>("Type", x => x.LogType), x => x.SubMessagesObservable));
        items.Columns.Add(new TextColumn<ILogItem, string>("DateTime", x => x.Timestamp.ConvertToString()));
        items.Columns.Add(new TextColumn<ILogItem, string>("Tag", x => x.Tag ?? ""));
        items.Columns.Add(new TextColumn<ILogItem, string>("Message", x => x.Message));
        items.Columns.Add(new TextColumn<ILogItem, string>("Module", x => x.ModuleName));
        items.Columns.Add(new TextColumn<ILogItem, string>("File", x => x.FileName));
        items.Columns.Add(new TextColumn<ILogItem, string>("Method", x => x.MethodName));
        items.Columns.Add(new TextColumn<ILogItem, string>("Line Number", x => $"{x.LineNumber}"));

        return items;
    }

    public ObservableCollection<ILogItem> LogModel
    {
        get => ActiveLogModel;
        set
        {
            // Assigning the collection already held does nothing, so the grid is not rebuilt for
            // an unchanged reference.
            if (ReferenceEquals(value, this.LogModel))
                return;
            
            ActiveLogModel = value;
            LogModelChanged.OnNext(value);
        }
    }


    public Subject<ObservableCollection<ILogItem>> LogModelChanged = new();

    protected CompositeDisposable Disposables = new ();
    public LogGridView()
    {

        // ObserveOn moves each pushed collection onto the main-thread scheduler, so the grid is
        // built there whichever thread set LogModel.
        LogModelChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnViewModelChanged)
            .DisposeWith(Disposables);

    }

    protected void OnViewModelChanged(ObservableCollection<ILogItem> viewModel)
    {

        // A new grid is created for each collection instead of swapping Source, so column widths
        // and expansion state of the old grid are not kept.
        LogDataGrid = new()
        {
            Source = CreateLogModel(viewModel)
        };

        Content = LogDataGrid;

    }

    public void Dispose()
    {
        Disposables.Dispose();
    }

    /// <summary>
    /// Each entry pairs a caption with a text getter that turns nulls into empty strings, so
    /// callers can match text without null checks.
    /// </summary>
    public static readonly (string DisplayName, Func<ILogItem, string> Func)[] FilterColumns = new (string DisplayName, Func<ILogItem, string> Func)[]
    {
        ("Type", x => x.LogType.ToString()),
        ("DateTime", x => x.Timestamp.ConvertToString()),
        ("Tag", x => x.Tag ?? ""),
        ("Message", x => x.Message ?? ""),
        ("Module", x => x.ModuleName ?? ""),
        ("File", x => x.FileName ?? ""),
        ("Method", x => x.MethodName ?? ""),
        ("Line", x => x.LineNumber?.ToString() ?? ""),

    };

    public static readonly DirectProperty<LogGridView, ObservableCollection<ILogItem>> LogModelProperty =
        AvaloniaProperty.RegisterDirect<LogGridView, ObservableCollection<ILogItem>>(nameof(LogModel), x => x.LogModel, (x, v) => x.LogModel = v);


}
