/*
 * Lets Avalonia bindings read, write and observe the properties of any IPropertyBag. The plugin
 * matches every bag whatever the property name and creates one accessor per binding. The accessor
 * resolves the named property once, at construction. Each subscription watches the property's
 * Value through ReactiveUI and is held in a disposable group, which Unsubscribe and Dispose tear
 * down.
 */
using Avalonia.Data;
using Avalonia.Data.Core.Plugins;
using DynamicData;
using ReactiveUI;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using Avalonia.Controls;

namespace Core.Avalonia
{
    public class PropertyBagAccessorPlugin : IPropertyAccessorPlugin {
        public bool Match(object obj, string propertyName) {
            return obj is IPropertyBag;
        }

        public IPropertyAccessor Start(WeakReference<object> reference, string propertyName)
        {
            // Returns null when the bag has already been collected or the target is not a bag.
            if (reference.TryGetTarget(out var target) && target is IPropertyBag bag)
            {
                return new PropertyBagAccessor(bag, propertyName);
            }
            return null;
        }
    }

    public class PropertyBagAccessor : IPropertyAccessor {
        private readonly IPropertyBag _Target;
        private readonly ViewModel _ViewModel;
        private IProperty _TargetProperty;
        private readonly string _PropertyName;
        private CompositeDisposable _IPropertyConnection = new CompositeDisposable();
       
        public PropertyBagAccessor(IPropertyBag target, string propertyName) {
            _Target = target;
            if (_Target is CObject cObj) {
               
                _ViewModel = cObj.GetComponent<ViewModel>();
            }

            // The ViewModel component's property shadows the bag's own property of the same name.
            // The bag is asked only when there is no ViewModel or the ViewModel lookup returns
            // null.
            if (_ViewModel != null) {
                
                _TargetProperty = _ViewModel.GetProperty(propertyName);
            }

            if (_TargetProperty == null) {
                _TargetProperty = _Target.GetProperty(propertyName);
            }

            _PropertyName = propertyName;
        }

        public object Value => _TargetProperty.Value;

        public Type PropertyType => _TargetProperty.ValueType;
      

        public void Dispose() {
            _IPropertyConnection.Dispose();
        }

        public bool SetValue(object value, BindingPriority priority) {
            _TargetProperty.Value = value;
            return true;
        }

        public void Subscribe(Action<object> listener) {
            _IPropertyConnection.Add(_TargetProperty.WhenAnyValue(x => x.Value)
                                         .Subscribe(listener));
        }

        /// <summary>
        /// Replaces the disposed group with a fresh one, so Subscribe can be called again
        /// afterwards.
        /// </summary>
        public void Unsubscribe() {
            _IPropertyConnection?.Dispose();
            _IPropertyConnection = new CompositeDisposable();
        }
    }
}
