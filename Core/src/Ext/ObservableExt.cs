/*
 * Applies Rx operators only when they are asked for, returning the source unchanged otherwise.
 */
using System;
using System.Reactive.Linq;

namespace Core.Ext
{
    public static class ObservableExt
    {
        public static IObservable<T> OptionalTimeout<T>(this IObservable<T> source, TimeSpan timeout)
        {
            // A zero or negative timeout disables the timeout, so callers can pass TimeSpan.Zero
            // to mean wait forever.
            if (timeout > TimeSpan.Zero)
                return source.Timeout(timeout);
            else
                return source;
        }

        public static IObservable<T> OptionalWhere<T>(this IObservable<T> source, Func<T, bool>? predicate)
        {
            // The source is checked even when the predicate is null, so a null source always
            // throws here.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            if (predicate == null)
                return source; // Returnuj oryginalne źródło, bo keines filtrowanie
            else
                return source.Where(predicate);
        }
    }
}
