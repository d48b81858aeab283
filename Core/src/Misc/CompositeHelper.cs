/*
 * Disposes a CompositeDisposable held by reference, null included, and puts a new empty one in its
 * place.
 */
using System.Reactive.Disposables;

namespace Core.Misc;

public static class CompositeHelper
{
    public static void DisposeAndReset(ref CompositeDisposable? c)
    {
        c?.Dispose();
        c = new CompositeDisposable();
    }
}
