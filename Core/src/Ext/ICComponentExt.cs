/*
 * Component lookups that resolve a component to its CObject base with Base<CObject>() and hand the
 * search to CObjectExt.
 */
namespace Core.Ext;

public static class ICComponentExt
{
    public static T? FindParent<T>(this ICComponent c) where T : IParentable =>
        CObjectExt.FindParent<T>(c.Base<CObject>());

    /// <summary>
    /// The cast to IParentable throws InvalidCastException when the base object does not implement
    /// it; the same holds for FindComponentInParents.
    /// </summary>
    public static IEnumerable<T> FindComponentsInParents<T>(this ICComponent c) where T : ICComponent =>
        CObjectExt.FindComponentsInParents<T>((IParentable)c.Base<CObject>());

    public static T? FindComponentInParents<T>(this ICComponent c) where T : ICComponent =>
        CObjectExt.FindComponentInParents<T>((IParentable)c.Base<CObject>());

    /// <summary>
    /// Lazily asks each component for a T and drops the nulls, so components without one are
    /// skipped.
    /// </summary>
    public static IEnumerable<T> TryGetComponent<T>(this IEnumerable<ICComponent> e) where T : ICComponent
    {
        var t = e.Select(x => x.GetComponent<T>());
        return t.Where(x => x is not null);
    }
}
