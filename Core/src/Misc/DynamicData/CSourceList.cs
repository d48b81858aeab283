/*
 * Wraps a DynamicData source list so it can be a parent node, an IList and an observable of change
 * sets. Items added through Add, AddRange, Insert or the indexer get this list as their Parent,
 * but only once the list itself has a Parent. Setting Parent later reparents every current item.
 * View offers a UI-bound copy of the list. Dispose disposes IDisposable items, then the inner list
 * and the View subscription.
 */
using Core.Ext;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Transactions;

namespace Core.Misc.DynamicData
{
	public class CSourceList<T> : ISourceList<T>, IParentable, IContainer, IList, IList<T>, IObservable<IChangeSet<T>>
	{
		private IParentable _Parent = null;
		public IParentable Parent { get { return _Parent; } set { _Parent = value; ReparentAll(); } }

		private ISourceList<T> SourceList { set; get; }

		private CompositeDisposable Disposables = new();

		public CSourceList() : this(null)
		{
		}

		/// <summary>
		/// With no list given, a new SourceList is created. Either way, the inner list is disposed
		/// with this wrapper.
		/// </summary>
		public CSourceList(ISourceList<T> list = null)
		{
			if (list == null)
			{
				SourceList = new SourceList<T>(default);
			}
			else
			{
				SourceList = list;
			}

			Disposables.Add(SourceList);
		}

		public void Add(T item) { SetParent(item); SourceList.Add(item); }
		public void AddRange(IEnumerable<T> items)
		{
			foreach (var i in items)
			{
				SetParent(i);
			}

			SourceList.AddRange(items);
		}
		public void Insert(int index, T item) { SetParent(item); SourceList.Insert(index, item); }
		/// <summary>
		/// Removing an item leaves its Parent as it was.
		/// </summary>
		public bool Remove(T item) => SourceList.Remove(item);
		public void RemoveAt(int index) => SourceList.RemoveAt(index);
		public void Clear() => SourceList.Clear();

		[Metalama.Patterns.Memoization.Memoize]
		public IObservableCollection<T> View
		{
			get
			{
				if (field != null) return field;
				var collection = new ObservableCollectionExtended<T>();

				// Changes are applied on the Avalonia synchronization context, so the bound
				// collection is updated on the UI thread. The subscription ends when Disposables
				// is disposed.
				Connect()
					.ObserveOn(new System.Reactive.Concurrency.SynchronizationContextScheduler(new global::Avalonia.Threading.AvaloniaSynchronizationContext()))
					.Bind(collection)
					.Subscribe()
					.DisposeWith(Disposables);

				return field = collection;
			}
		}

		public IObservable<IChangeSet<T>> Connect(Func<T, bool> predicate = null) => SourceList.Connect(predicate);
		public IObservable<IChangeSet<T>> Preview(Func<T, bool> predicate = null) => SourceList.Preview(predicate);

		public IReadOnlyList<T> Items => SourceList.Items;

		public int Count => SourceList.Count;
		public IObservable<int> CountChanged => SourceList.CountChanged;

		IReadOnlyList<T> IObservableList<T>.Items => SourceList.Items;

		public void Edit(Action<IExtendedList<T>> updateAction) => SourceList.Edit(updateAction);

		/// <summary>
		/// Children are disposed last-added first; items that do not implement IDisposable are
		/// skipped.
		/// </summary>
		public void DisposeChildren() => Items.OfType<IDisposable>().Reverse().ForEach(d => d.Dispose());

		public void Dispose()
		{
			DisposeChildren();
			Disposables.Dispose();
		}

		private void SetParent(T item)
		{
			// Until the list has a Parent, added items keep whatever Parent they had. ReparentAll
			// catches them up once Parent is set.
			if (Parent != null)
			{
				if (item is IParentable parentable)
					parentable.Parent = this;
			}
		}

		private void ReparentAll()
		{
			// Setting Parent to null leaves the items pointing at this list, because SetParent
			// does nothing without a Parent.
			foreach (var i in SourceList.Items)
			{
				SetParent(i);
			}
		}

		#region IParentable
		public object Clone(Func<dynamic, dynamic, bool, object> cloneFunction, object target, bool deepClone)
		{
			if (target is not CSourceList<T> targetCast)
			{
				// A freshly created target has no Parent, so items added to it are not reparented.
				targetCast = new CSourceList<T>();
			}

			if (deepClone)
			{
				foreach (var i in Items)
				{
					// Each item is passed to cloneFunction with a default target and the same
					// deepClone flag. A shallow copy shares the same item instances.
					targetCast.Add(cloneFunction(i, default, deepClone));
				}
			}
			else
			{
				foreach (var i in Items)
				{
					targetCast.Add(i);
				}
			}

			return targetCast;
		}

		/// <summary>
		/// Sets the child's Parent directly, so the child points here even when this list has no
		/// Parent of its own.
		/// </summary>
		public void AddChild(IParentable child) { child.Parent = this; Add((T)child); }
		public void RemoveChild(IParentable child) { child.Parent = null; Remove((T)child); }
		public IEnumerable<IParentable> Children => Items.OfType<IParentable>();
		#endregion

		#region List<T>
		/// <summary>
		/// Both setters replace the item at index, so assigning through the indexer keeps the
		/// list size.
		/// </summary>
		public T this[int index] { get => SourceList.Items[index]; set { SetParent(value); SourceList.Edit(l => l[index] = value); } }
		object IList.this[int index] { get => SourceList.Items[index]; set => this[index] = (T)value; }

		public bool IsReadOnly => false;
		public bool IsFixedSize => false;

		public bool IsSynchronized => false;
		public object SyncRoot => this;

		public bool Contains(T item) => SourceList.Items.Contains(item);
		public bool Contains(object value) => Contains((T)value);
        public int IndexOf(T item) => SourceList.Items.IndexOf(item);
        public int IndexOf(object value)
        {
            var cast = (T)value;
            // A null value yields -1 without a search. For a non-nullable value type T, casting
            // null throws first.
            if (cast == null) return -1;
            return IndexOf(cast);
        }

        public int Add(object value)
        {
            Add((T)value);
            // IndexOf returns the first match, so if an equal item is already in the list, the
            // earlier position is returned.
            return IndexOf((T)value);
        }
        public void Insert(int index, object value) => Insert(index, (T)value);
		public void Remove(object value) => Remove((T)value);
		public void CopyTo(Array array, int index) => SourceList.Items.ToArray().CopyTo(array, index);
        public void CopyTo(T[] array, int arrayIndex) => SourceList.Items.ToArray().CopyTo(array, arrayIndex);

		public IEnumerator<T> GetEnumerator() => SourceList.Items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Each subscriber gets its own Connect, so it first receives the items already present as
		/// a change set.
		/// </summary>
		public IDisposable Subscribe(IObserver<IChangeSet<T>> observer) => SourceList.Connect().Subscribe(observer);
		#endregion
	}
}
