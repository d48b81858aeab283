/*
 * Turns PropertyChanged and CollectionChanged events into observables. Each subscription attaches
 * its own handler and detaches it on disposal, so unsubscribing stops the events. The property
 * stream yields the changed property name, which may be null or empty when all properties changed.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;

namespace Core.Ext;

public static class NotifyPropertyChangedExt
{
    public static IObservable<string> WhenPropertyChanged(this INotifyPropertyChanged source) =>
    Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
        h => source.PropertyChanged += h,
        h => source.PropertyChanged -= h)
        .Select(e => e.EventArgs.PropertyName);

    public static IObservable<NotifyCollectionChangedEventArgs> WhenCollectionChanged(this INotifyCollectionChanged source) =>
    Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
        h => source.CollectionChanged += h,
        h => source.CollectionChanged -= h)
        .Select(e => e.EventArgs);
}
