/*
 * Callbacks for DynamicData list change sets that report each added or removed item together with
 * its index. Each method subscribes to the source itself and returns the same source, so the
 * callback runs as a side effect while callers keep composing. Any further subscription made by
 * the caller is a separate subscription.
 */
using System.Reactive.Linq;
using DynamicData;

namespace Core.Ext;

public static class DynamicDataExtensions
{
    /// <summary>
    /// Both single Add changes and AddRange changes are handled, so each added item in a change set
    /// reaches addAction.
    /// </summary>
    public static IObservable<IChangeSet<T>> OnItemAddedWithIndex<T>(this IObservable<IChangeSet<T>> source, Action<T, int> addAction)
    {
        source.Subscribe(changeSet =>
        {
            foreach (var change in changeSet)
            {
                if (change.Reason == ListChangeReason.Add)
                {
                    addAction(change.Item.Current, change.Item.CurrentIndex);
                }

                if (change.Reason == ListChangeReason.AddRange)
                {
                    // Range items are numbered from the range's start index: an AddRange of two
                    // items at index 3 calls addAction(first, 3), then addAction(second, 4).
                    for (int i = change.Range.Index;
                         i < change.Range.Index + change.Range.Count;
                         i++)
                    {
                        addAction(change.Range.ElementAt(i - change.Range.Index), i);
                    }
                }

            }
        });
        return source;
    }

    public static IObservable<IChangeSet<T>> OnItemRemovedWithIndex<T>(this IObservable<IChangeSet<T>> source, Action<T, int> removeAction)
    {
        source.Subscribe(changeSet =>
        {
            foreach (var change in changeSet)
            {
                // Only single Remove changes reach the callback; RemoveRange and Clear changes
                // pass without any call.
                if (change.Reason == ListChangeReason.Remove)
                {
                    removeAction(change.Item.Current, change.Item.CurrentIndex);
                }
            }
        });

        return source;
    }
}
