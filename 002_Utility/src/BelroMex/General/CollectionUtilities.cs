using System.Collections.Generic;
using System.Threading;

namespace WPFExtensionLibrary.General {

   /// <summary>
   /// General extension methods for various collection types
   /// </summary>
   public static class CollectionUtilities {

      /// <summary>
      /// Get the value out of the dictionary by the specified key.  If the key is not present this method will call the onCreate method and
      /// store the value it returns under the key.
      /// </summary>
      /// <typeparam name="TKey">Key Type</typeparam>
      /// <typeparam name="TValue">Value Type</typeparam>
      /// <param name="src">This parameter should never be specified</param>
      /// <param name="key">Key to retrieve the value from</param>
      /// <param name="onCreate">Method to create a new value</param>
      /// <returns>If key exists the value at the specified key or the result of onCreate</returns>
      public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> src, ReaderWriterLockSlim locker, TKey key, System.Func<TValue> onCreate) {
         // onCreate runs with no lock held, so threads that miss the same key at once may each
         // call it. The recheck under the write lock keeps only the first stored value, and every
         // caller gets that value back.
         locker.EnterReadLock();

         if (!src.TryGetValue(key, out var ret)) {
            locker.ExitReadLock();

            // Calling the factory outside the lock keeps a slow onCreate from blocking other
            // readers and writers.
            ret = onCreate();

            // The read lock must already be released here. A ReaderWriterLockSlim cannot upgrade a
            // held read lock to a write lock.
            locker.EnterWriteLock();
            try {
               // another thread may have stored one meanwhile
               if (src.TryGetValue(key, out var stored))
                  ret = stored;
               else
                  src[key] = ret;
            } finally {
               locker.ExitWriteLock();
            }
         } else
            locker.ExitReadLock();

         return ret;
      }


      /// <summary>
      /// Locks the dictionary for the duration of the call to TryGet facilitating read access to the dictionary from multiple threads
      /// </summary>
      /// <param name="src">Assigned by .NET Runtime</param>
      /// <param name="key">Key to use to retrieve the value</param>
      /// <returns>Value Returned by the dictionary</returns>
      public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> src, ReaderWriterLockSlim locker, TKey key) {
         // A missing key makes the indexer throw. The finally still releases the read lock.
         locker.EnterReadLock();
         try {
            return src[key];
         }
         finally {
            locker.ExitReadLock();
         }
      }

      /// <summary>
      /// Locks the dictionary for the duration of the call to TryGetValue facilitating read access to the dictionary from multiple threads
      /// </summary>
      /// <param name="src">Assigned by .NET Runtime</param>
      /// <param name="key">Key to use to retrieve the value</param>
      /// <param name="value">Output value</param>
      /// <returns>True if the key exists, otherwise False</returns>
      public static bool TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> src, ReaderWriterLockSlim locker, TKey key, out TValue value) {
         locker.EnterReadLock();
         try {
            return src.TryGetValue(key, out value);
         }
         finally {
            locker.ExitReadLock();
         }
      }


      /// <summary>
      /// Locks the dictionary for reads while enumerating over the keys
      /// </summary>
      /// <param name="src">Assigned by .NET Runtime</param>
      /// <returns>Enumeration of keys from the dictionary</returns>
      public static IEnumerable<TKey> GetKeys<TKey, TValue>(this IDictionary<TKey, TValue> src, ReaderWriterLockSlim locker) {
         // This is an iterator, so the read lock is taken on the first MoveNext, not when the
         // method is called. It is held until enumeration finishes or the enumerator is disposed,
         // and writers on other threads wait that long. The lock has thread affinity, so the whole
         // enumeration must run on one thread. Calling a write helper on the same thread during
         // enumeration fails.
         locker.EnterReadLock();
         try {
            foreach (var item in src.Keys)
               yield return item;
         } finally {
            locker.ExitReadLock();
         }
      }

      /// <summary>
      /// Locks the dictionary for reads while enumerating over the values
      /// </summary>
      /// <param name="src">Assigned by .NET Runtime</param>
      /// <returns>Enumerator over the values</returns>
      public static IEnumerable<TValue> GetValues<TKey, TValue>(this IDictionary<TKey, TValue> src, ReaderWriterLockSlim locker) {
         // Same locking rules as GetKeys: the lock is held from the first MoveNext until the
         // enumerator ends or is disposed.
         locker.EnterReadLock();
         try {
            foreach (var value in src.Values)
               yield return value;
         } finally {
            locker.ExitReadLock();
         }
      }

      /// <summary>
      /// Locks the dictionary for the duration of the Remove facilitating writing to the dictionary from multiple threads
      /// </summary>
      /// <param name="src">Assigned by .NET Runtime</param>
      /// <param name="key">Key to remove</param>
      /// <returns>True if the key was found and subsequently removed, otherwise false</returns>
      public static bool Remove<TKey, TValue>(this IDictionary<TKey, TValue> src, ReaderWriterLockSlim locker, TKey key) {
         bool ret = false;
         locker.EnterWriteLock();
         try {
            ret = src.Remove(key);
         }
         finally {
            locker.ExitWriteLock();
         }

         return ret;
      }

      /// <summary>
      /// Locks the list for the duration of the RemoveAt facilitating writing to the list from multiple threads
      /// </summary>
      /// <param name="src">Assigned by .NET Runtime</param>
      /// <param name="index">Index to remove</param>
      public static void RemoveAt<TValue>(this IList<TValue> src, ReaderWriterLockSlim locker, int index) {         
         locker.EnterWriteLock();
         try {
            src.RemoveAt(index);
         }
         finally {
            locker.ExitWriteLock();
         }
      }

      /// <summary>
      /// Locks the dictionary for the duration of this method facilitating writing to the dictionary from multiple threads
      /// </summary>
      /// <typeparam name="TValue">Value Type</typeparam>
      /// <param name="src">This parameter should not be specified</param>
      /// <param name="value">Value to remove</param>
      /// <returns>True if the value was found and subsequently removed</returns>
      public static bool Remove<TValue>(this ICollection<TValue> src, ReaderWriterLockSlim locker, TValue value) {
         bool ret = false;
         locker.EnterWriteLock();
         try {
            ret = src.Remove(value);
         }
         finally {
            locker.ExitWriteLock();
         }

         return ret;
      }

      /// <summary>
      /// Locks the dictionary for the duration of the set facilitating writing to the dictionary from multiple threads
      /// </summary>
      /// <typeparam name="TKey">Key Type</typeparam>
      /// <typeparam name="TValue">Value Type</typeparam>
      /// <param name="src">This parameter will be set by the runtime</param>
      /// <param name="key">Key to store the value</param>
      /// <param name="value">Value to store</param>
      public static void Set<TKey, TValue>(this IDictionary<TKey, TValue> src, ReaderWriterLockSlim locker, TKey key, TValue value) {
         // The indexer adds a new key or overwrites an existing one. It does not throw on a
         // duplicate the way Dictionary.Add does.
         locker.EnterWriteLock();
         try {
            src[key] = value;
         }
         finally {
            locker.ExitWriteLock();
         }
      }

      /// <summary>
      /// Locks the dictionary for the duration of the Add operation faciliating writing to the dictionary from multuple threads
      /// </summary>
      /// <typeparam name="T">Type Contained by the Collection</typeparam>
      /// <param name="src">This parameter should not be specified, it will be automatically set</param>
      /// <param name="value">Value to add to the collection</param>
      public static void Add<T>(this ICollection<T> src, ReaderWriterLockSlim locker, T value) {
         locker.EnterWriteLock();
         try {
            src.Add(value);
         }
         finally {
            locker.ExitWriteLock();
         }
      }

      /// <summary>
      /// Swaps the items in the list at the provided indicies
      /// </summary>
      /// <param name="index1">First Index</param>
      /// <param name="index2">Second Index</param>
      public static void Swap<T>(this IList<T> src, ReaderWriterLockSlim locker, int index1, int index2) {
         // Both reads and both writes happen under one write lock, so no reader sees a
         // half-swapped list. Equal indices leave the list unchanged.
         locker.EnterWriteLock();
         try {
            var item = src[index2];
            src[index2] = src[index1];
            src[index1] = item;
         } finally {
            locker.ExitWriteLock();
         }
      }

      /// <summary>
      /// Retrieves the item from the specified index
      /// </summary>
      public static T Get<T>(this IList<T> src, ReaderWriterLockSlim locker, int index) {
         // An out-of-range index throws, but the finally still releases the read lock.
         locker.EnterReadLock();
         try {
            return src[index];
         } finally {
            locker.ExitReadLock();
         }
      }

      /// <summary>
      /// Enumerates a collection while locking access while enumerating
      /// </summary>
      public static IEnumerable<T> Enumerate<T>(this ICollection<T> src, ReaderWriterLockSlim locker) {
         // The lock is held for the whole enumeration, as in GetKeys. Dispose the enumerator, for
         // example with foreach, so the read lock is released.
         locker.EnterReadLock();
         try {
            foreach (var item in src)
               yield return item;
         } finally {
            locker.ExitReadLock();
         }
      }
   }
}
