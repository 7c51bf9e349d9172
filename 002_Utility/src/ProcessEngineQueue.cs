using System;
using System.Collections.Generic;

namespace BelroMex.General
{
    /// <summary>A process engine that buffers pushed items and fires on each push</summary>
    public class ProcessEngineQueue<T> : ProcessEngine
    {
        private List<T>     mItemBuffer     = new List<T>();

        /// <summary>Create</summary>
        /// <param name="name">The nameof this engine</param>
        public ProcessEngineQueue(string name) : base(name)
        {
            // No periodic polling: the thread only wakes when Push fires it.
            PollTime            = TimeSpan.Zero;
        }
        
        /// <summary>Push an item onto the engine and fire</summary>
        /// <param name="item"></param>
        public void Push(T item)
        {
            lock(mItemBuffer)
            {
                mItemBuffer.Add(item);
                // Pushes that arrive before OnProcess runs share one wake-up. GetPendingItems then
                // takes all of them.
                Fire();
            }
        }

        /// <summary>Get all pending items in the buffer</summary>
        public T[] GetPendingItems()
        {
            lock(mItemBuffer)
            {
                // Copy and clear happen under one lock, so each pushed item lands in exactly one
                // batch.
                T[] ret = mItemBuffer.ToArray();
                mItemBuffer.Clear();
                return ret;
            }
        }

        /// <summary>Get the number of items in the buffer</summary>
        public int GetCount()
        {
            lock(mItemBuffer)
            {
                return mItemBuffer.Count;                
            }
        }
    }
}
