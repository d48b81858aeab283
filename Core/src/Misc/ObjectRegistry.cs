/*
 * Indexes each registered object under every type Parents yields for its runtime type. A lookup
 * returns the first object registered for that type and throws when none exists.
 */
using System;
using System.Linq;
using Core.Ext;

namespace Core.Misc
{
	public class ObjectRegistry<T> where T : class
	{
		protected MultiDictionary<Type, T> Objects = new MultiDictionary<Type, T>();

		public void Register(T o)
		{
			o.GetType().Parents().ForEach(t => Objects.Add(t, o));
		}

		public U Get<U>() where U : class, T
		{
			return (Get(typeof(U)) as U) ?? throw new Exception($"Service of type {typeof(U).Name} not found");
		}

		public T Get(Type t)
		{
			return Objects.Get(t).FirstOrDefault() ?? throw new Exception($"Service of type {t.Name} not found");
		}
    }
}
