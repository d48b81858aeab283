/*
 * Sequence helpers for reverse iteration over indexed lists, endless repetition, and ForEach with
 * synchronous or asynchronous actions.
 */
namespace Core.Ext;

public static class IEnumerableExt
{
    public static IEnumerable<T> FastReverse<T>(this IReadOnlyList<T> items)
    {
        // Iteration is lazy, so the list may change between steps. Count is re-read at each step,
        // and indices at or past it are skipped instead of throwing when the list shrinks.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (i < items.Count)//Threads...
                yield return items[i];
        }
    }

    /// <summary>
    /// Repeats the source forever and re-enumerates it on each pass, so callers must bound it, for
    /// example with Take. A null source yields an empty sequence rather than null, and an empty
    /// source loops without yielding anything.
    /// </summary>
    public static IEnumerable<T>? ToCircular<T>(this IEnumerable<T>? source)
    {
        if (source == null)
            yield break;

        while (true)
        {
            foreach (var item in source)
                yield return item;
        }
    }

    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(action);

        foreach (var item in source)
            action(item);
    }

    /// <summary>
    /// Each action is awaited before the next one starts, so the actions run one after another and
    /// never concurrently.
    /// </summary>
    public static async Task ForEach<T>(this IEnumerable<T> source, Func<T, Task> asyncAction)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(asyncAction);

        foreach (var item in source)
            await asyncAction(item);
    }
}
