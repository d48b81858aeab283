/*
 * LINQ-style helpers: first element or throw, membership filtering, instantiation of leaf types,
 * and bracketed list formatting.
 */
using Core;
using System.Collections.Concurrent;
using System.Text;

namespace Core.Ext;

public static class LinqExt
{
    /// <summary>
    /// Only the first element is read, so an infinite source works; a null message uses the default
    /// text.
    /// </summary>
    public static T FirstOrException<T>(this IEnumerable<T> source, string message = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        using var enumerator = source.GetEnumerator();
        if (enumerator.MoveNext())
            return enumerator.Current;

        throw new InvalidOperationException(message ?? "No elements in the sequence.");
    }

    /// <summary>
    /// Contains is called on set for every element, which re-enumerates it each time unless it is a
    /// collection with its own lookup.
    /// </summary>
    public static IEnumerable<T> WhereOneOf<T>(this IEnumerable<T> source, IEnumerable<T> set) => source.Where(x => set.Contains(x));

    public static IEnumerable<T> InstantiateLeafTypes<T>() where T : class => TypeExt.LeafTypes(typeof(T)).Instantiate<T>();

    /// <summary>
    /// Joins the ToString of each element with commas inside brackets: {1,2,3} gives "[1,2,3]", an
    /// empty source gives "[]" and a null source gives "null".
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T> source)
    {
        if (source == null)
            return "null";

        var sb = new StringBuilder();
        sb.Append("[");

        bool first = true;
        foreach (var item in source)
        {
            if (!first)
                sb.Append(",");

            sb.Append(item.ToString());
            first = false;
        }

        sb.Append("]");
        return sb.ToString();
    }

}
