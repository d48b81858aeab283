/*
 * Typed property contract with a change stream and a Set that records the change source and can
 * stay silent, plus an untyped value container.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Core.Misc;

namespace Core
{
    public interface IProperty<T> : IProperty {
        T Value { get; set; }

        [Internal]
        [Core.Serializer.SerializerIgnore]
        IObservable<IProperty<T>?> Changed { get; }

        void Set(T value, ChangedSource changedSource = ChangedSource.UNSPECIFIED, bool silent = false);

        T Get();
    }

    public interface IValueContainer
    {
        Type ValueType { get; }
        object Value { get; set; }
        string ToString();
    }
}
