using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace BelroMex.General
{
    /// <summary>A pool of worker threads that handle the items pushed onto a process engine queue</summary>
    public class ProcessEngineQueueWorker<T> where T : class
    {
        private Queue<T>                        mQueuedItems        = new Queue<T>();
        private AutoResetEvent                  mWaitHandle         = new AutoResetEvent(false);
        private List<Worker>                    mWorkers            = new List<Worker>();

        //  when a worker becomes ready
        private AutoResetEvent                  mWorkerReadyWaitHandle = new AutoResetEvent(true);  //  allow first worker to get hit
        private int                             mActiveCount        = 0;

        public ProcessEngineQueueWorker(ProcessEngineQueue<T> engine)
        {
            Engine              = engine;
            // Adds to any OnProcess handler already set on the engine rather than replacing it.
            Engine.OnProcess    += OnProcess;
        }

        ///<summary>The input engine</summary>
        public ProcessEngineQueue<T>            Engine              { get; private set; }


        /// <summary>
        /// Moves the engine's pending items to the local queue. The auto-reset Set releases one
        /// worker, and TryPull wakes the next while items remain.
        /// </summary>
        private void OnProcess(ProcessExecuteArg arg)
        {
            lock(mQueuedItems)
            {
                foreach(T item in Engine.GetPendingItems())
                    mQueuedItems.Enqueue(item);
            }
            //  signal one of the workers
            mWaitHandle.Set();
        }


        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        private T TryPull()
        {
            T item              = null;
            lock(mQueuedItems)
            {
                if(mQueuedItems.Count > 0)
                    item = mQueuedItems.Dequeue();
                //  items are left: wake another worker for them
                if(mQueuedItems.Count > 0)
                    mWaitHandle.Set();
            }
            return item;
        }
        private int GetQueueCount()
        {
            lock(mQueuedItems)
                return mQueuedItems.Count;
        }
        //  thread safe dequeue
        public T Pull()
        {
            T item              = null;
            // Null means no item, so a pushed null is dequeued and dropped.
            while(item == null)
            {
                item            = TryPull();
                if(item == null)
                    mWaitHandle.WaitOne();
            }
            return item;
        }

        /// <summary>Attach handler on a number of workers</summary>
        /// <param name="count">Number of workers to create, each will get their own thread</param>
        /// <param name="handler">The handler that is invoked on each item</param>
        public void AddHandler(int count, Action<T> handler)
        {
            // Each worker gets its own background thread. Thread numbering restarts at #1 on each
            // call.
            for(int i = 0; i < count; i++)
            {
                Worker worker       = new Worker(this, handler);
                mWorkers.Add(worker);

                Thread thread = new Thread(worker.Start);
                thread.Name = string.Format("Process Engine Queue Worker#{0}", i+1);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        ///<summary>The number of workers which are running concurrently</summary>
        public int                              WorkerCount         { get => mWorkers.Count; }
        /// <summary>The number of active workers (currently processing an input item)</summary>
        public int                              ActiveCount         { get => mActiveCount; }
        /// <summary>Whether the worker can handle additional items</summary>
        public bool                             HasAvailableWorkers { get => Engine.GetCount() + GetQueueCount() + mActiveCount < WorkerCount; }

        private void WorkerFree()
        {
            Interlocked.Decrement(ref mActiveCount);
            // Auto-reset, so each freed slot releases one waiter.
            mWorkerReadyWaitHandle.Set();
        }
        
        /// <summary>A handle that can be used to wait until a slot has become free for a worker</summary>
        public WaitHandle                       WorkerReadyHandle   { get => mWorkerReadyWaitHandle; }


        private class Worker
        {
            public Worker(ProcessEngineQueueWorker<T> owner, Action<T> handler)
            {
                Owner           = owner;
                Handler         = handler;
            }

            public ProcessEngineQueueWorker<T>      Owner           { get; private set; }
            public Action<T>                        Handler         { get; private set; }


            /// <summary>
            /// Runs for the life of the process and takes one item at a time.
            /// </summary>
            public void Start()
            {
                while(true)
                {
                    try
                    {
                        T input     = Owner.Pull();
                        Interlocked.Increment(ref Owner.mActiveCount);
                        Handler(input);
                    }
                    catch(Exception ex)
                    {
                        //  the item failed; report it as the engine reports its own errors
                        Owner.Engine.ReportError(ex);
                    }
                    finally
                    {
                        // Runs after every item, failed ones included, so mActiveCount returns to
                        // its level before the item.
                        Owner.WorkerFree();
                    }
                }
            }
        }
    }
}
