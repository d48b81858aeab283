/*
 * Property-change notifications that are always raised on the Avalonia UI thread. Callers on other
 * threads have the event posted to the dispatcher, so it fires later and handlers may see newer
 * state. RaiseAndSetIfChanged runs the whole changing, store, changed sequence. Disposables
 * collects subscriptions that are released together when the object is disposed.
 */
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;

namespace Core.Misc;

public class CReactiveObject : ICReactiveObject
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public event PropertyChangingEventHandler? PropertyChanging;

    public CompositeDisposable Disposables = new CompositeDisposable();

    public void RaisePropertyChanged(string propertyName)
    {
        // Off the UI thread the event is queued rather than raised, so it fires after this method
        // has already returned.
        if (Dispatcher.UIThread.CheckAccess())
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        else
            Dispatcher.UIThread.Post((() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName))));
    }

    public void RaisePropertyChanging(string propertyName)
    {
        if (Dispatcher.UIThread.CheckAccess())
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        else
            Dispatcher.UIThread.Post((() => PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName))));
    }

    /// <summary>
    /// Raises Changing before the store and Changed after it. Raises neither when the default
    /// comparer finds the values equal: setting 5 over 5 does nothing.
    /// </summary>
    public void RaiseAndSetIfChanged<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        RaisePropertyChanging(propertyName);
        field = value;
        RaisePropertyChanged(propertyName);
    }

    public virtual void Dispose()
    {
        Disposables.Dispose();
    }
}
