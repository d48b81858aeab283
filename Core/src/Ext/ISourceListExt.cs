/*
 * Bridges DynamicData lists to .NET collection-change types. It binds a source list or change
 * stream to observable collections that mirror it, and it translates change sets into
 * NotifyCollectionChangedEventArgs. The bindings subscribe immediately and keep no handle to the
 * subscription, so the returned collections go on following their source.
 */
using DynamicData;
using DynamicData.Binding;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using static DynamicData.ListChangeReason;
using System.Reactive.Linq;

namespace Core.Ext;

public static class ISourceListExt
{
    public static IObservableCollection<T> AsObservableCollection<T>(this ISourceList<T> list)
    {
        // We are using extended version here which has wider range of functionality which can be used when needed
        var casheCopy = new ObservableCollectionExtended<T>();

        // The subscription keeps the extended collection in step with every later change to the
        // list.
        list.Connect()
            .Bind(casheCopy)
            .Subscribe();

        return casheCopy;
    }

    public static ReadOnlyObservableCollection<T> AsReadOnlyObservableCollection<T>(this IObservable<IChangeSet<T>> o)
    {
        // Bind with an out parameter creates the read-only collection that the subscription then
        // keeps updated.
        o.Bind(out var result).Subscribe();
        return result;
    }

    /// <summary>
    /// SelectMany flattens the list built for each change set, so one change set may produce
    /// several events or none.
    /// </summary>
    public static IObservable<NotifyCollectionChangedEventArgs> ToCollectionChanges<T>(this IObservable<IChangeSet<T>> source) => source.SelectMany(changeSet =>
    {
        var collectionChanges = new List<NotifyCollectionChangedEventArgs>();

        foreach (var change in changeSet)
        {
            // Reasons without a case, such as AddRange and RemoveRange, add no event.
            switch (change.Reason)
            {
                case Add:
                    collectionChanges.Add(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, change.Item.Current, change.Item.CurrentIndex));
                    break;
                case Remove:
                    collectionChanges.Add(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, change.Item.Current, change.Item.CurrentIndex));
                    break;
                case Replace:
                    // A Replace event carries the new item, then the previous one, at the current
                    // index.
                    collectionChanges.Add(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, change.Item.Current, change.Item.Previous.Value, change.Item.CurrentIndex));
                    break;
                case Moved:
                    // The new index is passed before the old one, which matches the constructor's
                    // order for a Move.
                    collectionChanges.Add(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, change.Item.Current, change.Item.CurrentIndex, change.Item.PreviousIndex));
                    break;
                // Refresh and Clear each become a single Reset, which tells listeners to reread
                // the whole collection.
                case Refresh:
                case Clear:
                    collectionChanges.Add(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;
            }
        }

        return collectionChanges;
    });
}
