/*
 * Adds PropertyBag helpers to watch, copy, measure and print properties. WhenAnyValues turns
 * PropertyChanged into a stream of snapshots for selected names, AssignFrom copies values by name
 * between bags, Length sums the properties' SizeOf results, and Print logs each entry.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.ComponentModel;

namespace Core.Ext
{
    public static class PropertyBagExt
    {
        /// <summary>
        /// Each matching change emits the current properties for every requested name, in the order
        /// given, not only the one that changed.
        /// </summary>
        public static IObservable<IProperty[]> WhenAnyValues(this PropertyBag b, params string[] propertyNames)
        {
            return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    handler => b.PropertyChanged += handler,
                    handler => b.PropertyChanged -= handler)
                .Where(e => propertyNames.Contains(e.EventArgs.PropertyName))
                .Select(e => propertyNames.Select(pname => b.GetProperty(pname)!).ToArray());
        }

        /// <summary>
        /// Matching is by name only; source properties with no counterpart in the target are logged
        /// as warnings and skipped, and extra target properties are left untouched.
        /// </summary>
        public static void AssignFrom(this PropertyBag target, PropertyBag source)
        {
            foreach (var property in source)
            {
                var tProperty = target.GetProperty(property.Name);
                if (tProperty != null)
                {
                    tProperty.Value = property.Value;
                    continue;
                }
                Log.Warning("Property '" + property.Name + "' not found in target PropertyBag.");
            }
        }

        public static long Length(this PropertyBag b)
        {
            long length = 0;
            foreach (IProperty p in b)
            {
                // SizeOf is summed into a long, so the total does not overflow int for large bags.
                length += p.SizeOf();
            }
            return length;
        }

        public static void Print(this PropertyBag b)
        {
            foreach (IProperty p in b)
            {
                Log.Write($"{p.Name} <{p.ValueType.Name}>: {p.Value}");
            }
        }
    }
}
