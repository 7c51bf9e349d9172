using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BelroMex.General
{
    /// <summary>
    /// Class to store references in a dictionary, which allows the object itslef to be automatically garbage colledted if no onther references exist
    /// </summary>
    /// <typeparam name="TKey">Data type of the key</typeparam>
    /// <typeparam name="TItem">Data type of the objects to store</typeparam>
    public class WeakReferenceDictionary<TKey, TItem> : IReadOnlyCollection<TItem>
    {
        /// <summary>
        /// How often cleanup functions (removal of empty references) is done
        /// </summary>
        public TimeSpan CleanUpCycle { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Temporary variable used to determine when the next cleanup cylcle is
        /// </summary>
        private DateTime mNextCleanUpCycle;

        /// <summary>
        /// Lookup dictionary containing weak references to all the items
        /// </summary>
        private Dictionary<TKey, WeakReference> mLookup = new Dictionary<TKey, WeakReference>();



        /// <summary>
        /// Constructor
        /// </summary>
        public WeakReferenceDictionary()
        {
            // The first window starts here with the current CleanUpCycle. A later change to the
            // cycle takes effect at the next reset.
            mNextCleanUpCycle = DateTime.Now.Add(CleanUpCycle);
        }



        /// <summary>
        /// Clears all the contents of the dictionary
        /// </summary>
        public void Clear()
        {
            mLookup.Clear();
        }

        /// <summary>
        /// Add an object to the dictionary
        /// </summary>
        /// <param name="key">Object key under which the item should be stored</param>
        /// <param name="item">Object to store</param>
        public void Add(TKey key, TItem item)
        {
            //  a key whose item has been collected is free again
            if (mLookup.TryGetValue(key, out var stale) && !stale.IsAlive)
                mLookup.Remove(key);
            // Throws on a duplicate key whose item is still alive.
            mLookup.Add(key, new WeakReference(item));
        }

        /// <summary>
        /// Checks whether the dictionary contains a key
        /// </summary>
        /// <param name="key">Object key to check</param>
        /// <returns>True if the dictionary contains the key</returns>
        public bool ContainsKey(TKey key)
        {
            return mLookup.ContainsKey(key);
        }

        /// <summary>
        /// Gets the item corresponding to the given key
        /// </summary>
        /// <param name="key">Object key to search for</param>
        /// <returns>The corresponding value, or the default value if the reference has been invalidated</returns>
        public TItem this[TKey key]
        {
            get
            {
                TItem resultObject = default(TItem);
                // An unknown key throws KeyNotFoundException. A collected one returns default and
                // drops the key.
                WeakReference reference = mLookup[key];
                if (reference.IsAlive)
                    resultObject = (TItem)reference.Target;
                else
                {
                    // Removed before the cleanup check, so this key goes even when no cycle is
                    // due.
                    mLookup.Remove(key);
                    DoCleanup();
                }
                return resultObject;
            }
            set
            {
                // Replaces any entry without throwing, alive or not.
                mLookup[key] = new WeakReference(value);
            }
        }

        public bool TryGetItem(TKey key, out TItem item)
        {
            var result = true;
            if (mLookup.ContainsKey(key))
            {
                WeakReference reference = mLookup[key];
                if (reference.Target is TItem target)      //  read once; it may be collected at any time
                    item = target;
                else
                {
                    item = default;
                    result = false;
                }
            }
            else
            {
                item = default;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Private method removing all empty references if the cycle time has passed
        /// </summary>
        private void DoCleanup()
        {
            // Runs only from the indexer, and at most once per CleanUpCycle. Until then,
            // ContainsKey can report keys whose items are gone.
            if (DateTime.Now > mNextCleanUpCycle)
            {
                List<TKey> keysToDelete = new List<TKey>();
                // Keys are gathered first because removing while enumerating Keys throws.
                foreach (TKey key in mLookup.Keys)
                    if (!mLookup[key].IsAlive)
                        keysToDelete.Add(key);
                foreach (TKey key in keysToDelete)
                    mLookup.Remove(key);
                mNextCleanUpCycle = DateTime.Now.Add(CleanUpCycle);
            }
        }

        /// <summary>
        /// Walks every entry and counts live items only, so it can be lower than the number of
        /// keys.
        /// </summary>
        public int Count => mLookup.Values.Count(reference => reference.IsAlive);

        public IEnumerator<TItem> GetEnumerator()
        {
            // Iterates a snapshot so removals made while iterating do not break the enumeration.
            // Target is read once because it can be collected between reads.
            foreach (WeakReference reference in mLookup.Values.ToList())
            {
                object target = reference.Target;
                if (target != null)
                    yield return (TItem)target;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
