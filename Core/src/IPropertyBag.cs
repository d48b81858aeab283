/*
 * Contract for an observable list of properties addressed by name. It offers an indexer and
 * get/set helpers, a keyed cache, grouped and command views, a change stream, raise hooks and an
 * optional prototype bag.
 */
using DynamicData;
using System.Collections.ObjectModel;

namespace Core
{
    public interface IPropertyBag : IReadOnlyObservableList<IProperty>, Misc.ICReactiveObject {
        [Internal]
        string Name { get; set; }

        [Internal]
        IPropertyBag? Prototype { get; set; }

        object this[string name] { get; set; }
        object SetProperty(string name, object value);
        object GetPropertyValue(string name);

        void AddProperty(IProperty p);
        void RemoveProperty(IProperty p);

        IProperty GetProperty(string name);
        bool HasProperty(string name);

        IObservableCache<IProperty, string> Properties { get; }
        IObservableList<PropertyGroup> GroupedProperties { get; }
        ReadOnlyObservableCollection<IProperty> Commands { get; }
        IObservable<IProperty> Changed { get;  }

        void RaisePropertyChanging(IProperty p);
        void RaisePropertyChanged(IProperty p);
    }
}
