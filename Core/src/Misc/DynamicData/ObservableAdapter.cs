/*
 * Exposes an observable list as a bindable collection. At construction it binds the list's change
 * sets into Items, and it forwards every collection member and both change events to Items. Writes
 * through the adapter change only Items, not the source list.
 */
using DynamicData;
using DynamicData.Binding;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Core.Misc.DynamicData
{
	public class ObservableAdapter<T> : IObservableCollection<T>
	{
		public IObservableCollection<T> Items = new ObservableCollectionExtended<T>();
		public IObservableList<T> Observable;

		public ObservableAdapter(IObservableList<T> observableList)
		{
			Observable = observableList;
			// The returned subscription is discarded, and nothing here disposes it.
			Observable.Connect().Bind(Items).Subscribe();
		}

        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public int Count => Items.Count;
        public bool IsReadOnly => Items.IsReadOnly;
        /// <summary>
        /// Handlers attach to Items, so they hear both bound source changes and direct writes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged { add => Items.CollectionChanged += value; remove => Items.CollectionChanged -= value; }
		public event PropertyChangedEventHandler PropertyChanged { add => Items.PropertyChanged += value; remove => Items.PropertyChanged -= value; }

        public void Add(T item) => Items.Add(item);
        public void Clear() => Items.Clear();
        public bool Contains(T item) => Items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        public int IndexOf(T item) => Items.IndexOf(item);
        public void Insert(int index, T item) => Items.Insert(index, item);
        /// <summary>
        /// Load replaces the contents of Items with the given items. Later change sets from the
        /// source are still applied on top by the binding.
        /// </summary>
        public void Load(IEnumerable<T> items) => Items.Load(items);
        public void Move(int oldIndex, int newIndex) => Items.Move(oldIndex, newIndex);
        public bool Remove(T item) => Items.Remove(item);
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public IDisposable SuspendCount() => Items.SuspendCount();
        public IDisposable SuspendNotifications() => Items.SuspendNotifications();
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)Items).GetEnumerator();
    }
}
