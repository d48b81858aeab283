/*
 * Maps types to lists of handlers and resolves a type's handlers by walking the types Parents
 * yields for it, matching generic types by their open definition. Registration appends under a
 * lock on the per-type list, and GetAllHandlers copies each list under that same lock.
 * TypeRegistry fills the registry from attributes: each subtype of T becomes the handler for every
 * type its HandlesTypes attributes list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Core.Ext;

namespace Core.Misc
{
	public class HandlesTypes : Attribute
	{
		public Type[] Types { get; }

		public HandlesTypes(params Type[] types)
		{
			Types = types;
		}
	}

	public class TypeRegistry : HandlerRegistry<Type>
	{
		public void RegisterSubtypesAsHandlers<T>()
		{
			// Distinct keeps a subtype from being registered twice if Subtypes yields it more than
			// once.
			typeof(T).Subtypes().Distinct().ForEach(t1 => t1.GetCustomAttributes<HandlesTypes>().ForEach( a =>
				a.Types.ForEach( t2 =>
					Register(t2, t1)
				)
			));
		}
	}
	public class HandlerRegistry<T> where T : class
	{
		protected ConcurrentDictionary<Type, List<T>> Handlers = new ConcurrentDictionary<Type, List<T>>();

		public void Register(Type t, T handler)
		{
			// weird multi threaded behavior on weaved files
            Handlers.AddOrUpdate(t, _ => new() { handler }, (_, list) => {
                // The list is shared by every reader of this key, so additions happen under its
                // lock.
                lock (list) list.Add(handler);
                return list;
			});
		}

		public void Register(IEnumerable<Type> types, T handler)
		{
			types.ForEach(t => Register(t, handler));
		}
		
		public T2 GetHandler<T2>() where T2 : T
		{
			return (T2)GetHandler(typeof(T2));
		}

		public T GetHandler(Type type, bool generic = true)
		{
			return GetHandlers(type, generic).FirstOrDefault();
		}
		
		public IEnumerable<T> GetHandlers<T2>() where T2 : T
		{
			return GetHandlers(typeof(T2));
		}
		
		public IEnumerable<T> GetHandlers(Type type, bool generic = true)
		{
			// handlers can be registered for a generic type, so we need to and take the most derived type first
			foreach (var t in type.Parents(includeThis: true))
			{
				var pt = t;

				if(t.IsGenericType && generic)
				{
					pt = t.GetGenericTypeDefinition();
				}

				if (Handlers.TryGetValue(pt, out var handlers))
				{
					return handlers;
				}
			}
			return Enumerable.Empty<T>();
		}
		
		public IEnumerable<T> GetAllHandlers(Type type, bool generic = true)
		{
			foreach (var t in type.Parents(includeThis: true))
			{
				var pt = t;
				if (t.IsGenericType && generic)
				{
					pt = t.GetGenericTypeDefinition();
				}

				if (Handlers.TryGetValue(pt, out var handlers))
				{
					T[] snapshot;
					lock (handlers) snapshot = handlers.ToArray();
					foreach (var handler in snapshot)
					{
						yield return handler;
					}
				}
			}
		}

		public bool TryGetHandler(Type type, out T handler)
		{
			handler = GetHandler(type, true);
			return handler != null;
		}
	}
}
