/*
 * List helpers for index lookup and checks, in-place reordering, finding a maximum by a selected
 * key, and stack-style push and pop on List and LinkedList.
 */
namespace Core.Ext;

public static class ListExtension
{
    /// <summary>
    /// Maps an element to the key that MaxElement compares.
    /// </summary>
    public delegate IComparable Selector<T>(T obj);

    /// <summary>
    /// Compares with object.Equals and returns -1 when nothing matches.
    /// </summary>
    public static int FindIndex<T>(this IReadOnlyList<T> l, T element)
    {
        int index = 0;
        foreach (var item in l)
        {
            if (Equals(item, element))
                return index;
            index++;
        }
        return -1;
    }
    /// <summary>
    /// Casts to IReadOnlyList, which List&lt;T&gt; and arrays implement; any other IList type
    /// without it throws InvalidCastException.
    /// </summary>
    public static bool IsValidIndex<T>(this IList<T> list, int index) => IsValidIndex((IReadOnlyList<T>)list, index);

    public static bool IsValidIndex<T>(this IReadOnlyList<T> list, int index) => index >= 0 && index < list.Count;

    /// <summary>
    /// Returns the same list so calls can be chained.
    /// </summary>
    public static IList<T> AppendRange<T>(this IList<T> list, IEnumerable<T> appendage)
    {
        foreach (var i in appendage)
            list.Add(i);
        return list;
    }

    public static void Swap<T>(this IList<T> list, int indexA, int indexB)
    {
        T tmp = list[indexA];
        list[indexA] = list[indexB];
        list[indexB] = tmp;
    }

    /// <summary>
    /// The element is reinserted at indexB in the already shortened list, so [a,b,c,d] with (0,2)
    /// becomes [b,c,a,d].
    /// </summary>
    public static void ShiftMove<T>(this IList<T> list, int indexA, int indexB)
    {
        T element = list[indexA];
        list.RemoveAt(indexA);
        list.Insert(indexB, element);
    }

    /// <summary>
    /// On ties the earlier element stays, since only a strictly larger key replaces it. A null
    /// current maximum is replaced by the next element, and an empty list returns default.
    /// </summary>
    public static T? MaxElement<T>(this List<T> list, Selector<T> s)
    {
        T? max = default(T);
        foreach (var x in list)
        {
            if (max == null)
                max = x;
            else if (s(max).CompareTo(s(x)) < 0)
                max = x;
        }
        return max;
    }

    /// <summary>
    /// Pop and Push_Back on the same List act as a stack whose top is the last element; popping an
    /// empty list throws.
    /// </summary>
    public static T Pop<T>(this List<T> list)
    {
        if (list.Count == 0)
            throw new Exception("Attempt to pop from empty list");

        T element = list[list.Count - 1];
        list.RemoveAt(list.Count - 1);

        return element;
    }

    /// <summary>
    /// Inserting at index 0 shifts every element, unlike the LinkedList overload.
    /// </summary>
    public static void Push_Front<T>(this List<T> list, T e) => list.Insert(0, e);

    public static void Push_Back<T>(this List<T> list, T e) => list.Add(e);

    public static T Pop<T>(this LinkedList<T> list)
    {
        if (list.Count == 0)
            throw new Exception("Attempt to pop from empty list");

        T element = list.Last.Value;
        list.RemoveLast();

        return element;
    }

    public static void Push_Front<T>(this LinkedList<T> list, T e) => list.AddFirst(e);

    public static void Push_Back<T>(this LinkedList<T> list, T e) => list.AddLast(e);
}
