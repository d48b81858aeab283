/*
 * Adds Rx helpers to ObservableCollection that turn its CollectionChanged event into observable
 * streams. OnChange wraps the raw event, ToObservable filters it to one change kind and flattens
 * the affected items, and OnAdded and OnRemoved are fixed shortcuts over that.
 */
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Linq;

namespace Core.Ext
{
    public static class ObservableCollectionExt
    {
        public static void AddRange<T>(this ObservableCollection<T> c, IEnumerable<T> items)
        {
            // Calls Add once per item, so subscribers see one Add notification per element, not
            // one batch.
            foreach (T item in items) c.Add(item);
        }

        public static IObservable<EventPattern<NotifyCollectionChangedEventArgs>> OnChange<T>(this ObservableCollection<T> c) =>
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => c.CollectionChanged += h,
                h => c.CollectionChanged -= h);

        /// <summary>
        /// Remove events carry their items in OldItems and every other action is read from
        /// NewItems, so a removal of two items emits two values.
        /// </summary>
        public static IObservable<T> ToObservable<T>(this ObservableCollection<T> c, NotifyCollectionChangedAction action) =>
            c.OnChange()
                .Where(e => e.EventArgs.Action == action)
                .SelectMany(e => (action == NotifyCollectionChangedAction.Remove ? e.EventArgs.OldItems : e.EventArgs.NewItems)!.Cast<T>());

        public static IObservable<T> OnAdded<T>(this ObservableCollection<T> c) => c.ToObservable(NotifyCollectionChangedAction.Add);
        public static IObservable<T> OnRemoved<T>(this ObservableCollection<T> c) => c.ToObservable(NotifyCollectionChangedAction.Remove);
    }
}
