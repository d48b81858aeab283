/*
 * Throttles a stream of property changes one property at a time.
 */
using System;
using System.Reactive.Linq;

namespace Core.Ext;

public static class RxExt
{
    public static IObservable<IProperty> ThrottleProperties(this IObservable<IProperty> o, TimeSpan s)
    {
        // Grouping by Name gives each property its own throttle, so rapid changes to one property
        // do not hold back the latest value of another.
        return o.GroupBy(property => property.Name).SelectMany(group => group.Throttle(s));
    }
}
