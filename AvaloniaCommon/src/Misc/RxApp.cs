using System.Reactive.Concurrency;
using Avalonia.Threading;

namespace AvaloniaCommon
{
    /// <summary>
    /// ReactiveUI 26 no longer has RxApp, and its RxSchedulers.MainThreadScheduler is no Rx
    /// IScheduler; the ObserveOn calls of this assembly take this UI-thread scheduler instead.
    /// </summary>
    public static class RxApp
    {
        /// <summary>Runs work on Avalonia's UI thread (posted through the dispatcher it has when asked).</summary>
        public static IScheduler MainThreadScheduler => new SynchronizationContextScheduler(new AvaloniaSynchronizationContext(Dispatcher.UIThread, DispatcherPriority.Default));
    }
}
