using System;
using System.Threading;

namespace BelroMex.General
{
    //  This class is a worker thread that will continually invoke a process action at the given interval
    public class ProcessEngine
    {
        //	private data
        private Thread					    mThread;
        /// <summary>
        /// Auto-reset: several Fire calls before the next wait collapse into a single wake-up.
        /// </summary>
        private EventWaitHandle             mWaitHandle         = new EventWaitHandle(false, EventResetMode.AutoReset);


        /// <summary>Whether the engine is running or not</summary>
        public bool                         IsRunning           { get; private set; }           = false;
        /// <summary>The poll wait time between process executions thread will wait for</summary>
        public TimeSpan                     PollTime            { get; set; }                   = TimeSpan.FromSeconds(5);
        /// <summary>The action that will be invoked when an exception is thrown inside the engine thread</summary>
        public Action<Exception>            OnError             { get; set; }                   = null;
        /// <summary>The action that will be invoked when the Fire event is raised</summary>
        public Action<ProcessExecuteArg>    OnProcess		    { get; set; }                   = null;


        //	constructor
        public ProcessEngine(string name)
        {
            Name        = name;
            mThread     = new Thread(Run);
            mThread.Name = Name;
            mThread.IsBackground = true;
        }


        //  private
        private void Run()
        {
            //  a thread that Stop replaced ends, even when Start has run again meanwhile
            while(IsRunning && mThread == Thread.CurrentThread)
            try
            {
                bool received;
                // A zero PollTime means no periodic call; the thread only wakes on Fire.
                if(PollTime == TimeSpan.Zero)
                    received = mWaitHandle.WaitOne();
                else
                    received = mWaitHandle.WaitOne(PollTime);
                //  stopped?
                if(!IsRunning || mThread != Thread.CurrentThread)
                {
                    //  a wake-up taken from the restarted thread is handed on to it
                    if(received && IsRunning)
                        Fire();
                    return;
                }
                OnProcess?.Invoke(new ProcessExecuteArg(this, received));
            }
            catch(ThreadAbortException) { return; }                 //  nothing to do; 
            catch(Exception ex)         { ReportError(ex); }        //  report the error
        }
        /// <summary>
        /// Exceptions thrown by OnError are swallowed, so the engine and worker threads keep
        /// running.
        /// </summary>
        internal void ReportError(Exception ex)
        {
            try
            {
                OnError?.Invoke(ex);
            }
            catch {}            //  do not let any unhandled exception percolate
        }


        /// <summary>The nameof this engine</summary>
        public string Name          { get; private set; }


        /// <summary>Fire the engine</summary>
        public void Fire()
        {
            mWaitHandle.Set();
        }

        /// <summary>Start this engine running in its own thread</summary>
        public void Start()
        {
            // Starts the thread created by the constructor or by the last Stop. A Thread object
            // cannot be started twice.
            if(!IsRunning)
            {
                IsRunning = true;
                mThread.Start();
            }
        }

        /// <summary>Stop/terminate this engine</summary>
        public void Stop()
        {
            if(IsRunning)
            {
                IsRunning = false;
                // Wakes the old thread so it sees the stop now instead of after PollTime.
                Fire();
                //  restart the thread
                mThread      = new Thread(Run);
                mThread.Name = Name;
                mThread.IsBackground = true;
            }
        }
    }
}
