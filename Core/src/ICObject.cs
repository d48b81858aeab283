/*
 * Contract for an object that is a parentable property bag and also hosts components. It exposes
 * its view model, message bus and component registry, along with operations to add, get,
 * get-or-create and remove components by instance or type.
 */
using Core.Misc;
using DynamicData;
using System.Collections;

namespace Core
{
    public interface ICObject : IPropertyBag, IParentable {
        ViewModel ViewModel { get; }
        Registry<ICComponent> Components { get; }
        MessageBus MessageBus { get; }

        void AddComponents(IEnumerable<ICComponent> cs);

        T AddComponent<T>() where T: class, ICComponent;

        T GetComponent<T>() where T : ICComponent;

        ICComponent GetComponent(Type t);

        IReadOnlyList<T> GetComponents<T>() where T : ICComponent;

        ISourceList<ICComponent> GetComponents(Type t);

        T GetOrCreateComponent<T>() where T : class, ICComponent;

        ICComponent AddComponent(ICComponent c);

        void Remove(ICComponent c);

        void RemoveComponent<T>() where T : ICComponent;

        void RemoveComponents(IEnumerable<ICComponent> cs);
    }
}
