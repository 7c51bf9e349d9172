/*
 * Stores the modules reported by the reader thread under a lock on the collection itself, so Add,
 * Clear, Count and ToArray never overlap. Enumeration walks a ToArray snapshot, so a module added
 * during a foreach is not seen and does not make the loop throw.
 */
using System.Collections;
using System.Collections.Generic;

namespace AIQA
{
    public class DebuggerModuleCollection : IEnumerable<DebuggerModule>
    {
		private List<DebuggerModule> mItems = new List<DebuggerModule>();

        public int Count
        {
            get
            {
				lock (this)
				{
					return mItems.Count;
				}
			}
        }

        public void Clear()
        {
			lock (this)
			{
				mItems.Clear();
			}
		}

        public void Add(DebuggerModule module)
        {
			// Add our module.
			if (module.IsValid)
			{
				lock (this)
				{
					mItems.Add(module);
				}
			}
		}

        public DebuggerModule[] ToArray()
        {
			// We need to lock our execute
			// against data modification.
			lock (this)
			{
				return mItems.ToArray();
			}
		}

        public IEnumerator<DebuggerModule> GetEnumerator()
        {
            foreach (var item in this.ToArray()) yield return item;
		}

        IEnumerator IEnumerable.GetEnumerator()
        {
			return GetEnumerator();
        }
	}
}
