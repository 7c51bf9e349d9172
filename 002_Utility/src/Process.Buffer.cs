using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelroMex.General
{
    //  Captures the standard output / standard error buffers of a running process
    public class ProcessBuffer : IDisposable
    {
        /// <summary>
        /// Marks one '\n' by its index in Buffer. The index stays valid only until that buffer is
        /// cleared, which is why ForgetLineBreaks drops it then.
        /// </summary>
        private class LineBreakEvent
        {
            public LineBreakEvent(int position, StringBuilder buffer, bool isErrorBuffer)
            {
                Position        = position;
                Buffer          = buffer;
                IsErrorBuffer   = isErrorBuffer;
            }

            public bool             IsErrorBuffer   { get; private set; }
            public int              Position        { get; private set; }
            public StringBuilder    Buffer          { get; private set; }
        }

        private Thread                mStreamReader;

        private StringBuilder           mStdOutBuffer       = new StringBuilder();
        private StringBuilder           mStdErrBuffer       = new StringBuilder();

        private object                  mLocker             = new object();

        //  if <c>true</c>, then buffering is paused; no data is added to the StdOut or StdErr property
        public bool                     BufferingPaused     { get; set; }       = false;
        //  if <c>true</c>, line breaks will be captured and line breaks can be gathered with ReadLine
        public bool                     CaptureLineBreaks   { get; set; }       = true;


        //  tracks events that contain line breaks
        private Queue<LineBreakEvent>   mLineBreaks         = new Queue<LineBreakEvent>();
        private ManualResetEvent        mLineBreakEvent     = new ManualResetEvent(false);
        private ManualResetEvent        mProcessEndEvent    = new ManualResetEvent(false);
        //  tracks last line break event
        private LineBreakEvent[]        mLastReads          = new LineBreakEvent[2];    //  last read for standard error and for standard out, respectively


        /// <summary>Whether there is unread data waiting in the stdErr stream</summary>
        public bool                     StdErrHasDataWaiting    { get; private set; }   = false;
        /// <summary>Whether there is unread data waiting in the stdOut stream</summary>
        public bool                     StdOutHasDataWaiting    { get; private set; }   = false;
        /// <summary>Whether the stream reader is currently running (will become false when the subject process terminates)</summary>
        public bool                     IsRunning           { get; private set; }       = true;


        public ProcessBuffer(Process process)
        {
            Process                     = process;
            // Without this the Exited event is never raised, and IsRunning stays true until
            // Dispose.
            Process.EnableRaisingEvents = true;
            
            mStreamReader               = new Thread(ReadStream);
            mStreamReader.Name          = "Stream Reader For " + process.StartInfo.FileName;
            // A background thread, so an undisposed buffer does not keep the application alive.
            mStreamReader.IsBackground  = true;

            // The handler is attached before the reader starts, so an exit can only end the loop
            // once the thread is polling.
            Process.Exited              += OnExit;
            mStreamReader.Start();
        }
        ~ProcessBuffer()                                    { Dispose(false); }

        /// <summary>Implement Dispose</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Actual dispose</summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            //  stopping thread allows process to exit
            if(disposing)
            {
                //  stop the stream reader
                if(mStreamReader.IsAlive)
                {
                    IsRunning   = false;
                    //  termination of the subject process should eventually happen via the mStreamReader which otherwise may be 
                    //  indefinitely blocked waiting to read from the buffer
                    mStreamReader.Join(TimeSpan.FromSeconds(3));
                }
                Process.Exited              -= OnExit;
                Process.Dispose();
                mLineBreakEvent.Dispose();
            }
        }

        private void OnExit(object sender, EventArgs e)
        {
            IsRunning   = false;
        }

        //  wait for process to exit; post-condition is that the StreamReader is no longer running & process is terminated
        public bool WaitForProcessExit(int timeout = Timeout.Infinite)
        {
            //  wait for the process to end
            return mProcessEndEvent.WaitOne(timeout);
        }

        /// <summary>
        /// Polls both pipes every 150 ms until the subject exits or Dispose runs. Any exception
        /// other than an abort is printed, and polling goes on.
        /// </summary>
        private void ReadStream(object obj)
        {
            while(IsRunning)
            try
            {
                ReadStreamInternal();
                Thread.Yield();
                Thread.Sleep(150);
            }
            catch(System.Threading.ThreadAbortException) { break; }
            catch(System.Exception e)                     { Console.WriteLine("Exception in stream reader: {0}", e); }

            //  read again to see if there's anything left
            ReadStreamInternal();
            // Set only after the final drain, so a caller released by WaitForProcessExit sees all
            // output read up to then.
            mProcessEndEvent.Set();
        }

        private void ReadStreamInternal()
        {
            if(BufferingPaused == false)
            {
                // The flag stays true after an empty poll. Only GetStdOut clears it. The read runs
                // first, so it is never skipped by the OR.
                StdOutHasDataWaiting    = ReadSpecificStream(Process.StandardOutput,    mStdOutBuffer)  || StdOutHasDataWaiting;
                StdErrHasDataWaiting    = ReadSpecificStream(Process.StandardError,     mStdErrBuffer)  || StdErrHasDataWaiting;
            }
        }

        //  returns whether readLines is positive
        private bool ReadSpecificStream(TextReader reader, StringBuilder buffer)
        {
            bool    readLines   = false;
            // The pipe is peeked so that Read is only called when bytes are waiting and does not
            // stall the poll loop. The array is sized in bytes, and read may return fewer chars.
            uint    available   = reader.GetBytesAvailable();
            if(available != 0)
            {
                //  read it
                char[] chars    = new char[available];
                int    read     = reader.Read(chars, 0, chars.Length);

                //  append it to our buffer
                lock(mLocker)
                {
                    //  record each line break for ReadLine
                    for(int i = 0; CaptureLineBreaks && i < read; i++)
                        if(chars[i] == '\n')
                            mLineBreaks.Enqueue(new LineBreakEvent(buffer.Length + i, buffer, buffer == mStdErrBuffer));
                    // Break positions are taken as buffer.Length + i before this Append, so they
                    // index the grown buffer. Example: with 10 chars held and a chunk "ab\n", the
                    // break is recorded at 12.
                    buffer.Append(chars, 0, read);
                    // The event stays set while any break from either stream is unconsumed.
                    if(mLineBreaks.Count > 0)
                        mLineBreakEvent.Set();
                }

                readLines       = true;
            }

            return readLines;
        }

        /// <summary>Reads a single line from the output stream of the process in the buffer (if available)</summary>
        /// <param name="timeOut">The input time-out; a negative integer waits forever</param>
        public async Task<ReadLineEvent?> ReadLine(int timeOut = -1)
        {
            // Breaks in data read before this point were never recorded. The first line returned
            // can then span several earlier lines, from index 0 up to the next recorded break.
            CaptureLineBreaks   = true;

            ReadLineEvent?  ret = await Task.Run<ReadLineEvent?>(() =>
            {
                // A negative timeout waits forever. On time-out the loop ends and null is
                // returned.
                while(mLineBreakEvent.WaitOne(timeOut))
                {
                    lock(mLocker)
                    {
                        //  another reader took the line break first; wait for the next one
                        if(mLineBreaks.Count == 0)
                            continue;
                        LineBreakEvent  info    = mLineBreaks.Dequeue();
                        // Slot 0 tracks stderr and slot 1 tracks stdout, so the two streams keep
                        // separate line starts.
                        int             index   = (info.IsErrorBuffer) ? 0 : 1;
                        // A line starts one past the previous break in the same stream, or at 0
                        // when there is none. Example: with a previous break at 5 and this one at
                        // 12, chars 6 to 11 are returned, without the '\n'.
                        int             start   = (mLastReads[index]?.Position + 1) ?? 0;

                        //  update
                        mLastReads[index]       = info;

                        //  build the return buffer
                        StringBuilder   buffer  = new StringBuilder();
                        for(int i = start; i < info.Position; i++)
                            buffer.Append(info.Buffer[i]);
                        ReadLineEvent ret       = new ReadLineEvent((info.IsErrorBuffer) ? StreamTypeID.StdErr : StreamTypeID.StdOut, 
                                                                    buffer.ToString());

                        //  reset set event when all triggers consumed
                        if(mLineBreaks.Count == 0)
                            mLineBreakEvent.Reset();

                        return ret;
                    }
                }
                return null;
            });
            return ret;
        }


        /// <summary>
        /// Returns all buffered stdout, possibly "", and empties it. Its recorded breaks go too,
        /// since their positions would point past the cleared buffer.
        /// </summary>
        public string GetStdOut()
        {
            string? ret     = null;
            lock(mLocker)
            {
                ret     = mStdOutBuffer.ToString();
                mStdOutBuffer.Clear();
                ForgetLineBreaks(mStdOutBuffer);
                StdOutHasDataWaiting    = false;
            }
            return ret ?? "";
        }
        public string GetStdErr() 
        { 
            string? ret     = null;
            lock(mLocker)
            {
                ret     = mStdErrBuffer.ToString();
                mStdErrBuffer.Clear();
                ForgetLineBreaks(mStdErrBuffer);
                StdErrHasDataWaiting    = false;
            }
            return ret ?? "";
        }
        //  the lines of a cleared buffer were taken with it; the next line starts at its beginning
        private void ForgetLineBreaks(StringBuilder buffer)
        {
            // Keeps the other stream's breaks in their original order.
            mLineBreaks                 = new Queue<LineBreakEvent>(mLineBreaks.Where(info => info.Buffer != buffer));
            mLastReads[(buffer == mStdErrBuffer) ? 0 : 1] = null;
            if(mLineBreaks.Count == 0)
                mLineBreakEvent.Reset();
        }
        /// <summary>
        /// These run the locked copy-and-clear on the thread pool.
        /// </summary>
        public async Task<string> GetStdOutAsync()           { return await Task.Run(() => GetStdOut()); }
        public async Task<string> GetStdErrAsync()           { return await Task.Run(() => GetStdErr()); }
        public Process Process { get; private set; }
    }


    //  information about a line break event via the process std out or std err handler
    public class ReadLineEvent
    {
        /// <summary>
        /// Strips one trailing '\r', so CRLF output yields the same text as LF output. Empty text
        /// is kept as an empty line.
        /// </summary>
        public ReadLineEvent(StreamTypeID streamType, string text)
        {
            StreamType  = streamType;
            //  remove carriage return
            if(text.Length > 0 && text[text.Length-1] == '\r')
                text    = text.Substring(0, text.Length-1);
            Text        = text;                 
        }

        public StreamTypeID StreamType { get; private set; }
        public string       Text        { get; private set; }
    }
}
