using System.Collections;
using System.Collections.Specialized;

namespace Core
{
    /// <summary>
    /// A read-only list that also reads as a non-generic IList and reports its changes.
    /// </summary>
    public interface IReadOnlyObservableList<T> : IReadOnlyList<T>, IList, INotifyCollectionChanged
    {
    }
}
