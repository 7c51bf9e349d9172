/*
 * Records timing events per thread as a singly linked chain. AllocateProcess opens an event and,
 * when no open process is current on the thread, makes that event the head of the chain;
 * AllocateEvent adds a marker that is already closed. Both append to the end of the current chain
 * by walking Child links. Closing or disposing an event stamps its end time and that of every
 * still-open event after it; once the head is closed, the next allocation starts a new chain.
 * ToJson writes an event and its chain with names, descriptions, seconds and caller frames.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace WPFExtensionLibrary.General
{
   /// <summary>
   /// Provides a set of convenience methods to non-interuptively generate performance events that can later be used to
   /// generate performance charts documenting the executaion time of methods in the code base.
   /// </summary>
   public class PerformanceMonitor
   {
      /// <summary>
      /// One chain per thread; events allocated on other threads never join it.
      /// </summary>
      [ThreadStatic]
      private static PerformanceEvent mCurrentEventOnThread;

      /// <summary>
      /// NoInlining keeps this method as its own frame, so StackTrace(1) skips it and lands on the
      /// caller, whose file and line are recorded.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static PerformanceEvent AllocateProcess(string name, string description = "")
      {
         StackTrace trace = new StackTrace(1, true);
         PerformanceEvent pe = new PerformanceEvent(name, description);
         pe.Frame = trace.GetFrame(0);

         AppendToCurrent(pe);

         // the first open process on the thread holds the events that follow
         mCurrentEventOnThread ??= pe;
         return pe;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public static PerformanceEvent AllocateEvent(string name, string description = "")
      {
         StackTrace trace = new StackTrace(1, true);
         PerformanceEvent pe = new PerformanceEvent(name, description);
         pe.Frame = trace.GetFrame(0);
         // Marked as ended at creation, so its Duration is only the gap between the two
         // DateTime.Now reads.
         pe.EndTime = DateTime.Now;

         AppendToCurrent(pe);

         return pe;
      }

      /// <summary>
      /// Appends the event to the end of the current process's chain of children; a closed process is no longer current.
      /// </summary>
      private static void AppendToCurrent(PerformanceEvent pe)
      {
         // A closed head is dropped so that new events do not attach to finished work.
         if (mCurrentEventOnThread != null && mCurrentEventOnThread.EndTime != DateTime.MinValue)
            mCurrentEventOnThread = null;

         var last = mCurrentEventOnThread;
         while (last?.Child != null)
            last = last.Child;

         if (last != null)
            last.Child = pe;
      }
   }

   public class PerformanceEvent : IDisposable
   {
      public string Name { get; private set; } = "";
      public string Description { get; private set; } = "";
      public DateTime StartTime { get; private set; } = DateTime.Now;

      public DateTime EndTime { get; set; } = DateTime.MinValue;

      public StackFrame Frame { get; set; } = null;
      public PerformanceEvent Child { get; set; } = null;

      protected PerformanceEvent()
      {
      }

      public PerformanceEvent(string name, string description)
      {
         Name = name;
         Description = description;
      }
      public void AppendDescription(string text) 
      {
         Description += text + "\r\n";
      }

      public void Close()
      {
         if (EndTime == DateTime.MinValue)
            EndTime = DateTime.Now;

         // Walks the rest of the chain from this event, so closing the head also ends any child
         // left open.
         for (var pe = Child; pe != null; pe = pe.Child)
         {
            if (pe.EndTime == DateTime.MinValue)
               pe.EndTime = DateTime.Now;
         }
      }

      public TimeSpan Duration
      {
         get 
         {
            TimeSpan ret = TimeSpan.Zero;
            // Zero while the event is still open.
            if (EndTime != DateTime.MinValue)
               ret = TimeSpan.FromTicks(EndTime.Ticks - StartTime.Ticks);
            return ret;
         }
      }

      public void Dispose()
      {
         Close();
      }

      private string FrameJson()
      {
         if (Frame == null)
            return "'Frame' : null";

         return "'Frame' : " +
                "{ " +
                  "'method' : '"  + Escape(Frame.GetMethod().Name) + "', " +
                  "'source' : '"  + Escape(Frame.GetFileName())    + "', " +
                  string.Format("'line' : '{0}' ", Frame.GetFileLineNumber()) +
                "}";
      }

      private string SingleChildJson()
      {
         // InvariantCulture keeps the seconds with a '.' decimal point, as JSON requires.
         return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{{ 'name' : '{0}', 'description' : '{1}', 'execTime' : {2}, {3} }}", Escape(Name), Escape(Description), 
            Duration.TotalSeconds, FrameJson());
      }

      public string ToJson()
      {
         StringWriter sw = new StringWriter();

         // Each child is written as a flat object in chain order, separated by commas, without
         // further nesting.
         sw.WriteLine("{ 'primary' : " + SingleChildJson() + ", 'children' : [");
         
         var child = Child;
         bool first = true;
         for (; child != null; child = child.Child)
         {
            if (first)
            {
               first = false;
               sw.WriteLine();
            }
            else
               sw.WriteLine(',');


            sw.Write(child.SingleChildJson());
         }

         sw.WriteLine();
         sw.WriteLine("] }");

         return FormatJsonString(sw.ToString());
      }

      private string FormatJsonString(string text)
      {
         // Turns the structural single quotes into double quotes. Escape has already encoded any
         // quote inside the values, so these are the only ones left.
         return text.Replace("'", "\"");
      }

      private string Escape(string text)
      {
         return System.Web.HttpUtility.JavaScriptStringEncode(text);
      }
   }
}
