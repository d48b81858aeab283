/*
 * Extension methods collect components of type T from an object's parents or from a sequence of
 * objects, skipping any object that has no such component.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using NewtonsoftJson = Newtonsoft.Json;


namespace Core;





public static partial class CObjectExt
{
    public static IEnumerable<T> FindComponentsInParents<T>(this CObject o) where T : ICComponent
        => o.Parents<CObject>().Select(x => x.GetComponent<T>()).Where(x => x != null);

    /// <summary>
    /// Gives null when no parent has the component; otherwise the first match in the order Parents
    /// yields.
    /// </summary>
    public static T FindComponentInParents<T>(this CObject o) where T : CComponent 
        => o.FindComponentsInParents<T>().FirstOrDefault();


    public static IEnumerable<T> ToComponents<T>(this IEnumerable<CObject> e) where T : ICComponent
        => e.Select(x => x.GetComponent<T>()).Where(x => x != null);

}
