/*
 * Replaces a SourceCache's contents with a new set of items in one edit.
 */
using DynamicData;

namespace Core.Ext;

public static class ISourceCacheExt
{
    public static void Synchronize<TObject, TKey>(this SourceCache<TObject, TKey> sourceCache, IEnumerable<TObject> updatedItems)
    {
        if (sourceCache == null)
            throw new ArgumentNullException(nameof(sourceCache));

        if (updatedItems == null)
            throw new ArgumentNullException(nameof(updatedItems));

        // Running inside a single Edit means subscribers receive one change set that holds all the
        // removals and updates.
        sourceCache.Edit(innerCache =>
        {
            //we cannot determine what has changed in the updated items so re-evaluate all
            ICollection<TObject> all = updatedItems as ICollection<TObject> ?? updatedItems.ToList();


            // The items are materialized once because they are enumerated twice, once for the keys
            // and once for AddOrUpdate.
            var newKeys = new HashSet<TKey>(all.Select(sourceCache.KeySelector));
            // Keys absent from the new items are removed, then all new items are added or updated.
            // Cache keys {1,2,3} with items keyed {2,4} remove 1 and 3, update 2 and add 4. ToList
            // snapshots the keys before removal changes the cache.
            var obsolete = innerCache.Keys.Where(k => !newKeys.Contains(k)).ToList();
            innerCache.Remove(obsolete);
            innerCache.AddOrUpdate(all);
        });
    }
}
