/*
 * Set helpers that add many items at once or test that all given items are present.
 */
namespace Core.Ext;

public static class HashSetExt
{
    /// <summary>
    /// HashSet.Add skips items already present, so duplicates in range are ignored rather than
    /// throwing.
    /// </summary>
    public static void AddRange<T>(this HashSet<T> t, IEnumerable<T> range)
    {
        foreach (var item in range)
            t.Add(item);
    }

    /// <summary>
    /// Stops at the first missing item; an empty range returns true.
    /// </summary>
    public static bool ContainsRange<T>(this ISet<T> t, IEnumerable<T> range)
    {
        foreach (var item in range)
        {
            if (!t.Contains(item))
                return false;
        }
        return true;
    }
}
