/*
 * Turns a property's change stream into a task that finishes once its value meets a condition.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Core.Ext
{
    public static class PropertyExt
    {
        public static async Task<T> WaitUntil<T>(this IProperty<T> p, Predicate<T> pred, CancellationToken c = default)
        {
            // StartWith feeds the property itself in first, so a value that already matches
            // completes the task at once without waiting for a change.
            return await Observable.StartWith(p.Changed, p)
                .Select(a => a.Value)
                .Where(v => pred(v))
                .FirstAsync()
                .ToTask(c);
        }

        public static async Task<T> WaitUntil<T>(this IProperty<T> p, T targetValue, CancellationToken c = default)
        {
            // Compares with Equals on the current value, so a null current value throws instead of
            // matching.
            return await p.WaitUntil(v => v!.Equals(targetValue), c);
        }
    }
}
