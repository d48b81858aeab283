/*
 * Keeps an ordered list of objects plus an index from every type in each object's TypeHierarchy to
 * the objects of that type, so Get can return all instances registered under a base type. When a
 * ReferenceCache object is given, adding also writes the object into the cache's field named after
 * each such type, and removal or Clear writes null there. Add, Remove and Clear update the list
 * and the index together, and the non-generic members at the end give list-style access to the
 * same data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Core.Ext;
using Core.Misc.DynamicData;
using Core.Reflection;
using Core.Serializer;
using DynamicData;

namespace Core.Misc
{
	public class Registry<ObjectType> where ObjectType : class
	{
		public List<ObjectType> Items
		{
			get
			{
				// Returns a copy, so callers can't change the registry through it; the setter
				// replaces all contents via Set.
				return new List<ObjectType>(ItemsSource.Items);
			}
			set
			{
				Set(value);
			}
		}

		public int Count
		{
			get
			{
				return ItemsSource.Count;
			}
		}

		[SerializerIgnore]
		public SourceList<ObjectType> ItemsSource = new(null);
		CMultiDictionary<Type, ObjectType> _ObjectDictionary = new();

		// list implementation
		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public object SyncRoot
		{
			get
			{
				return this; // Typically, you would use a separate object for thread safety.
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}

		// can be used to set the fields of an object to the last registered instance of that type
		[SerializerIgnore]
		public object ReferenceCache = null;

		public Registry()
		{

		}

		public Registry(object referenceCache = null)
		{
			this.ReferenceCache = referenceCache;
		}

		public CSourceList<ObjectType> this[string typeName]
		{
			get
			{
				return this.Get(TypeUtils.FromShortName(typeName));
			}
		}

		public int Add(ObjectType o)
		{
			// The count before insertion is the new item's position, so adding to a registry of 3
			// returns 3.
			var index = ItemsSource.Count;
			ItemsSource.Add(o);
			foreach (var t in o.GetType().TypeHierarchy().Distinct())
			{
				_ObjectDictionary.Add(t, o);

				// Note: This action potentially overwrites the existing value with a new one
				if (ReferenceCache != null)
				{
					ReferenceCache.TrySetField(t.Name, o);
				}
			}

			return index;
		}

		public bool Remove(ObjectType o)
		{
			// Contains looks the object up by its exact runtime type, and an unregistered object
			// leaves everything unchanged.
			if (!Contains(o)) return false;

			foreach (var t in o.GetType().TypeHierarchy())
			{
				_ObjectDictionary.Remove(t, o);

				// Note: This action potentially overwrites the existing value with a new one
				if (ReferenceCache != null)
				{
					ReferenceCache.TrySetField(t.Name, null);
				}
			}

			ItemsSource.Remove(o);

			return true;
		}

		public void Set(IEnumerable<ObjectType> objects)
		{
			// Clear runs first, so the cache fields of the old contents are nulled before the new
			// objects fill them again.
			Clear();
			AddRange(objects);
		}

		public void AddRange(IEnumerable<ObjectType> objects)
		{
			foreach (var o in objects)
			{
				Add(o);
			}
		}

		public bool ContainsKey(Type t)
		{
			// Lookup, we also check for interface types
			return _ObjectDictionary.ContainsKey(t);
		}

		public CSourceList<ObjectType> Get(Type t)
		{
			// Lookup, we also check for interface types
			return _ObjectDictionary.GetMulti(t);
		}
		
		public T GetFirstOrDefault<T>(Type t) where T : ObjectType
		{
			return ( T ) this.Get(t)?.Items.FirstOrDefault();
		}

		public CSourceList<ObjectType> Get<TargetType>() where TargetType : ObjectType
		{
			return ( this.Get(typeof(TargetType)) );
		}
		
		public TargetType GetFirstOrDefault<TargetType>() where TargetType : ObjectType
		{
			return ( TargetType ) this.Get<TargetType>().Items.FirstOrDefault();
		}

		public TargetType GetOrCreate<TargetType>() where TargetType : class, ObjectType
		{
			return GetOrCreate(typeof(TargetType)) as TargetType;
		}

		public ObjectType GetOrCreate(Type o)
		{
			// Returns the first registered instance for the type. Only when none exists is a new
			// one created from the type and added, which also fills its cache fields.
			var r = Get(o).Items.FirstOrDefault();
			if (r != null)
			{
				return r;
			}
			r = o.CreateInstance<ObjectType>();
			Add(r);
			return r;
		}

		public bool Contains(ObjectType o)
		{
			return _ObjectDictionary.GetMulti(o.GetType()).Items.Where(x => x == o).FirstOrDefault() != null;
		}

		public void Clear()
		{
			if (ReferenceCache != null)
			{
				// Each indexed type's cache field is nulled before the index is emptied, since the
				// keys are needed to find those fields.
				foreach (var t in _ObjectDictionary.Keys)
				{
					ReferenceCache.TrySetField(t.Name, null);
				}
			}
			ItemsSource.Clear();
			_ObjectDictionary.Clear();
		}

		public IEnumerable<ObjectType> Values()
		{
			return ItemsSource.Items;
		}

		// list implementation

		public void CopyTo(ObjectType[] array, int arrayIndex)
		{
			// The array needs room for Count items starting at arrayIndex.
			var x = arrayIndex;
			foreach (var t in ItemsSource.Items)
			{
				array[x++] = t;
			}
		}

		public void CopyTo(Array array, int index)
		{
			var x = index;
			foreach (var t in ItemsSource.Items)
			{
				array.SetValue(t, x++);
			}
		}

		public int Add(object value)
		{
			return Add((ObjectType)value);
		}

		public bool Contains(object value)
		{
			return ItemsSource.Items.Contains((ObjectType)value);
		}

		public int IndexOf(object value)
		{
			return ItemsSource.Items.IndexOf((ObjectType)value);
		}

		public void Remove(object value)
		{
			Remove((ObjectType)value);
		}
	}
}
