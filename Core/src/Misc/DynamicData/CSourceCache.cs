/*
 * Wraps a DynamicData keyed cache so it can also act as a parent node and as an IList. Reads and
 * change streams pass straight to the inner cache. List positions are positions in its Items
 * snapshot. List writes go through AddOrUpdate or ReplaceOrAdd, so adding an item whose key is
 * already present replaces the stored one. Dispose first disposes any IDisposable items, then the
 * inner cache.
 */
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Core.Misc.DynamicData
{
    public class CSourceCache<TObject, TKey> : ISourceCache<TObject, TKey>, IParentable, IList, IList<TObject> where TObject : class
    {
        private ISourceCache<TObject, TKey> SourceCache;

        private CompositeDisposable Disposables = new();

        public IParentable Parent { get; set; }
        public CSourceCache(Func<TObject, TKey> KeySelector)
        {
            // Registering the inner cache in Disposables ties its lifetime to this wrapper's
            // Dispose.
            Disposables.Add(SourceCache = new SourceCache<TObject, TKey>(KeySelector));
        }

        public CSourceCache(ISourceCache<TObject, TKey> sourceCache)
        {
            // A cache passed in from outside is also disposed with this wrapper.
            Disposables.Add(SourceCache = sourceCache);
        }

        #region ISourceCache
        public Func<TObject, TKey> KeySelector => SourceCache.KeySelector;

        public int Count => SourceCache.Count;

        public IReadOnlyList<TObject> Items => SourceCache.Items;

        public IReadOnlyList<TKey> Keys => SourceCache.Keys;

        public IReadOnlyDictionary<TKey, TObject> KeyValues => SourceCache.KeyValues;

        public IObservable<int> CountChanged => SourceCache.CountChanged;

        public IObservable<IChangeSet<TObject, TKey>> Connect(Func<TObject, bool> predicate = null, bool suppressEmptyChangeSets = true) =>
            SourceCache.Connect(predicate, suppressEmptyChangeSets);

        public void DisposeChildren()
        {
            // ToList snapshots the disposable items before any of them is disposed.
            Items.OfType<IDisposable>().ToList().ForEach(d => d.Dispose());
        }

        public void Dispose()
        {
            DisposeChildren();
            Disposables.Dispose();
        }

        public void Edit(Action<ISourceUpdater<TObject, TKey>> updateAction)
        {
            SourceCache.Edit(updateAction);
        }

        public Optional<TObject> Lookup(TKey key) => SourceCache.Lookup(key);
        public IObservable<IChangeSet<TObject, TKey>> Preview(Func<TObject, bool> predicate = null) => SourceCache.Preview(predicate);
        public IObservable<Change<TObject, TKey>> Watch(TKey key) => SourceCache.Watch(key);
        #endregion

        #region IParentable
        /// <summary>
        /// Parent is set before the add, so the child already points here when the change is
        /// published. A child that is not a TObject throws InvalidCastException after its Parent
        /// has been set.
        /// </summary>
        public void AddChild(IParentable child) { child.Parent = this; Add((TObject)child); }
        public void RemoveChild(IParentable child) { child.Parent = null; Remove((TObject)child); }

        public object Clone(Func<dynamic, dynamic, bool, object> cloneFunction, object target, bool deepClone)
        {
            // Any other target, including null, is replaced by a new cache with the same key
            // selector.
            if (target is not CSourceCache<TObject, TKey> targetCast)
            {
                targetCast = new CSourceCache<TObject, TKey>(KeySelector);
            }

            // The copy takes this cache's own Parent, not this cache, as its parent.
            targetCast.Parent = Parent;

            if (deepClone)
            {
                foreach (var i in Items)
                {
                    // Each item goes through cloneFunction with a default target and the same
                    // deepClone flag. The results are added by key, so two results that share a
                    // key end up as one entry.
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

        public IEnumerable<IParentable> Children => Items.OfType<IParentable>();

        #endregion

        #region IList
        /// <summary>
        /// Setting by index looks up the item currently at that position and hands it, with the new
        /// value, to ReplaceOrAdd.
        /// </summary>
        public TObject this[int index] { get => Items[index]; set { var removed = Items[index]; this.ReplaceOrAdd(removed, value); } }
        object IList.this[int index] { get => this[index]; set => this[index] = (TObject)value; }

        public bool IsReadOnly => false;
        public bool IsFixedSize => false;

        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void Add(TObject item) => this.AddOrUpdate(item);
        public int Add(object value)
        {
            var cast = (TObject)value;
            this.AddOrUpdate(cast);
            // The index is found by searching Items after the add, so it reflects wherever the
            // cache placed the item.
            return Items.IndexOf(cast);
        }

        public void Clear() => SourceCache.Clear();

        public bool Contains(TObject item) => Items.Contains(item);

        public bool Contains(object value) => Items.Contains((TObject)value);

        public void CopyTo(TObject[] array, int arrayIndex) => Items.ToArray().CopyTo(array, arrayIndex);

        public void CopyTo(Array array, int index) => Items.ToArray().CopyTo(array, index);

        public IEnumerator<TObject> GetEnumerator() => Items.GetEnumerator();

        public int IndexOf(TObject item) => Items.IndexOf(item);

        public int IndexOf(object value) => Items.IndexOf((TObject)value);

        /// <summary>
        /// Insert takes the same path as the indexer setter, so index must already exist in Items.
        /// Otherwise the Items lookup throws.
        /// </summary>
        public void Insert(int index, TObject item)
        {
            var removed = Items[index];
            this.ReplaceOrAdd(removed, item);
        }
        public void Insert(int index, object value) => Insert(index, (TObject)value);

        public bool Remove(TObject item)
        {
            // Reports true whether or not the cache held the item.
            SourceCache.Remove(item);
            return true;
        }

        public void Remove(object value) => Remove((TObject)value);

        /// <summary>
        /// An out-of-range index throws from the Items lookup before anything is removed.
        /// </summary>
        public void RemoveAt(int index) { var item = Items[index]; Remove(item); }

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        #endregion
    }
}
