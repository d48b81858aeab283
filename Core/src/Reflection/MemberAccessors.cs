/*
 * Exposes public instance fields and writable properties of a type through one IMember interface,
 * so callers can read, write and query attributes without knowing which kind of member it is.
 * GetMemberTable builds a name-keyed table of these accessors once per type and caches it
 * process-wide. CreateProperties turns such a table plus an object into a name-keyed cache of
 * IProperty values: members that already hold an IProperty are reused, and the others are wrapped.
 */
using Core.Extensions;
using Core.Misc.DynamicData;
using DynamicData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Core.Reflection
{
    /// <summary>
    /// Each Get and Set goes through PropertyInfo reflection; no delegates are built or cached.
    /// </summary>
    public class PropertyAccessor : IMember
    {
        PropertyInfo _PropertyInfo;

        public string Name => _PropertyInfo.Name;
        public Type ValueType => _PropertyInfo.PropertyType;
        public IEnumerable<Attribute> Attributes => _PropertyInfo.GetCustomAttributes();
        public MemberInfo MemberInfo => _PropertyInfo;

        public PropertyAccessor(PropertyInfo propertyInfo)
        {
            _PropertyInfo = propertyInfo;
        }

        public object Get(object o)
        {
            return _PropertyInfo.GetValue(o);
        }

        public void Set(object o, object value)
        {
            _PropertyInfo.SetValue(o, value);
        }

        public bool HasAttribute<T>() where T : Attribute
        {
            return _PropertyInfo.HasAttribute<T>();
        }

        public T GetAttribute<T>() where T : Attribute
        {
            return _PropertyInfo.GetCustomAttribute<T>();
        }
    }

    public class FieldAccessor : IMember
    {
        FieldInfo _FieldInfo;

        public string Name => _FieldInfo.Name;
        public Type ValueType => _FieldInfo.FieldType;
        public IEnumerable<Attribute> Attributes => _FieldInfo.GetCustomAttributes();
        public MemberInfo MemberInfo => _FieldInfo;

        public FieldAccessor(FieldInfo fieldInfo)
        {
            _FieldInfo = fieldInfo;
        }

        public object Get(object o)
        {
            return _FieldInfo.GetValue(o);
        }

        public void Set(object o, object value)
        {
            _FieldInfo.SetValue(o, value);
        }

        public bool HasAttribute<T>() where T : Attribute
        {
            return _FieldInfo.HasAttribute<T>();
        }

        public T GetAttribute<T>() where T : Attribute
        {
            return _FieldInfo.GetCustomAttribute<T>();
        }
    }

    public static class Extensions
    {
        public static IEnumerable<IMember> GetIMembers(this Type t)
        { 
            var flags = BindingFlags.Public | BindingFlags.Instance;
            foreach (var field in t.GetFields(flags))
            {
                yield return new FieldAccessor(field);
            }
            // Only properties with a setter are included, so read-only properties never appear in
            // member tables, while fields are included even when readonly.
            foreach (var prop in t.GetProperties(flags | BindingFlags.GetProperty | BindingFlags.SetProperty).Where(x => x.CanWrite))
            {
                // Indexers are reflected under this name; skipping them keeps every table entry
                // usable with plain Get(o) and Set(o, value).
                if (prop.Name == "Item") // C# indexer
                    continue;

                yield return new PropertyAccessor(prop);
            }
        }

        /// <summary>
        /// The same Dictionary instance is returned to every caller for a type, so changing it
        /// affects later lookups.
        /// </summary>
        static ConcurrentDictionary<Type, Dictionary<string, IMember>> MemberCache = new ConcurrentDictionary<Type, Dictionary<string, IMember>>();

        public static Dictionary<string, IMember> GetMemberTable(this Type t)
        {
            if (MemberCache.TryGetValue(t, out var val))
            {
                return val;
            }
            // Built on the first request for a type, so reflection over that type normally runs
            // once.
            var table = t.GetIMembers().ToDictionary(a => a.Name, a => a);
            MemberCache[t] = table;
            return table;
        }

        /// <summary>
        /// A member whose declared type is itself an IProperty contributes the instance stored in
        /// o, so that object is shared, not rebuilt. Every other member is wrapped by
        /// IProperty.CreateFrom.
        /// </summary>
        public static CSourceCache<IProperty, string> CreateProperties(this Dictionary<string, IMember> pTable, Object o)
        {
            CSourceCache<IProperty, string> list = new CSourceCache<IProperty, string>(p => p.Name);

            foreach (var pInfo in pTable.Values)
            {
                IProperty prop;
                if (typeof(IProperty).IsAssignableFrom(pInfo.ValueType))
                {
                    prop = (IProperty)pInfo.Get(o);
                    // A null IProperty member cannot be wrapped, so it is reported instead of
                    // skipped.
                    if (prop == null)
                        throw new Exception($"IProperty<{pInfo.ValueType.Name}> {pInfo.Name} has not been initialized.");
                }
                else
                {
                    prop = IProperty.CreateFrom(o, pInfo);
                }
                list.AddOrUpdate(prop);
            }
            return list;
        }
    }
}
