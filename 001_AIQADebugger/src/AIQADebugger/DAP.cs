/*
 * Drives a debug adapter process over the Debug Adapter Protocol. The constructor starts the
 * adapter with redirected standard streams and a background reader thread. Builder methods create
 * numbered DebuggerMessage requests, and SendMessage registers each one by sequence number before
 * writing it. The reader thread parses framed output, hands each response to its request by
 * request_seq, and handles module and stopped events. The stopped flag and its event are shared
 * between the reader thread and callers: Continue and the step methods clear the flag before
 * sending, and a stopped event sets it again. Continue, Detach, GetStackTrace and the step methods
 * send their requests themselves; the other builders only return the message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Text;
using System.IO;
using System.Runtime.ExceptionServices;

namespace AIQA
{
	public class DAP
	{
		/// <summary>
		/// The adapter process: requests are written to its redirected standard input, and its
		/// standard output is consumed by the reader thread.
		/// </summary>
		Process mDebugger;
		Thread mDebugReader;

		StringBuilder mBuffer = new StringBuilder();
		/// <summary>
		/// Body length in bytes from the most recent Content-Length header; zero means no body is
		/// pending, so a blank line without a header reads nothing.
		/// </summary>
		int mContentLength = 0;
		/// <summary>
		/// Next request sequence number; every builder takes one with a post-increment, so numbers
		/// are used up even for messages that are never sent.
		/// </summary>
		int mSequence = 0;

		/// <summary>
		/// Maps request sequence numbers to outgoing messages so the reader thread can hand each
		/// response to the request it answers; SendMessage adds entries and ProcessResponse looks
		/// them up, both under a lock on this dictionary.
		/// </summary>
		Dictionary<int, DebuggerMessage> mDispatchLookup = new Dictionary<int, DebuggerMessage>();

		public bool IsRunning { get; private set; } = true;

		bool mIsDebuggeeStopped = false;
		/// <summary>
		/// Manual-reset, so once the debuggee stops every waiter is released, and later waits
		/// return at once until the flag is cleared again.
		/// </summary>
		ManualResetEvent mDebuggeeStoppedEvent = new ManualResetEvent(false);

		public DebuggerModuleCollection Modules { get; private set; } = new DebuggerModuleCollection();

		public DAP(string pathAndNameOfVsdbg)
		{
			// Setup debuggy server.
			VsDBG = pathAndNameOfVsdbg;
			ProcessStartInfo si = new ProcessStartInfo(pathAndNameOfVsdbg, "--interpreter=vscode");
			si.RedirectStandardOutput = true;
			si.RedirectStandardInput = true;
			// Output is decoded as UTF-8, which the per-character byte counting in
			// ProcessInputPayloadBuffer relies on.
			si.StandardOutputEncoding = new UTF8Encoding(false);
			si.WorkingDirectory = Path.GetDirectoryName(VsDBG);
			mDebugger = Process.Start(si);
			// A background thread, so it does not keep the process alive after the foreground
			// threads end.
			mDebugReader = new Thread(ReadStandardOutput);
			mDebugReader.Name = "DebuggerReader";
			mDebugReader.IsBackground = true;
			mDebugReader.Start();
		}

		/// <summary>
		/// Loops until IsRunning goes false at the end of the adapter's output. Any exception other
		/// than a thread abort is logged and reading continues, so one malformed message does not
		/// stop the reader.
		/// </summary>
		private void ReadStandardOutput(object obj)
		{
			// Loop while we are running.
			while (IsRunning)
			{
				try
				{
					ReadStandardOutputInternal();
				}
				catch (ThreadAbortException)
				{
					// if we got an abort, we're shutting down, 
					break;
				}
				catch (Exception e)
				{
					// something else.
					Console.WriteLine("Debugger Read Error: {0}", e);
				}
			}
		}

		public void SendMessage(DebuggerMessage message)
		{
			// Register the message.
			lock (mDispatchLookup)
			{
				// Registered before writing, so a response that the reader thread receives quickly
				// already finds its message; a reused sequence number replaces the earlier entry.
				mDispatchLookup[message.Sequence] = message;
			}
			byte[] payload = message.ToDAPProtocol();
			mDebugger.StandardInput.BaseStream.Write(payload, 0, payload.Length);
			// Flushed so the adapter receives the request now rather than when the stream buffer
			// fills.
			mDebugger.StandardInput.BaseStream.Flush();
		}

		/// <summary>
		/// Sends the request, then blocks a thread-pool thread on the message's wait handle until
		/// ProcessResponse stores the reply. There is no timeout, so a request that never gets a
		/// response never completes.
		/// </summary>
		public async Task<JsonObject> SendMessageAsync(DebuggerMessage message)
		{
			SendMessage(message);
			return await Task.Run<JsonObject>(() =>
			{
				// Wait for the response to come in.
				message.Waiter.WaitOne();
				return message.Response;
			});
		}

		private void ReadStandardOutputInternal()
		{
			// Headers and the blank separator are read as lines; the body that follows has no line
			// ending, so ProcessInputPayloadBuffer reads it by count.
			string? text = mDebugger.StandardOutput.ReadLine();
			if (text == null)
			{
				// the adapter has ended.
				IsRunning = false;
				return;
			}

			// The DAP Protocol has two parts
			// a block header and parts that we separated by
			// two returns.

			if (text.Trim() == "")
			{
				// this is a seperator process payload.
				ProcessInputPayloadBuffer();
				// Reset after each body so that a later blank line without a new header is not
				// taken as another body.
				mContentLength = 0;
			}
			else
			{
				// this is a header.
				if (text.ToLower().StartsWith("content-length"))
				{
					// Skips the 15 characters of "Content-Length:"; int.TryParse accepts the
					// leading space, so "Content-Length: 120" gives 120. An unparsable value
					// leaves 0, so the body is not read.
					int.TryParse(text.Substring(15), out mContentLength);
				}
			}
		}

		/// <summary>
		/// Reads characters until their UTF-8 size reaches mContentLength, parses them as a JSON
		/// object, and dispatches responses and events; messages of any other type are parsed and
		/// then ignored. Returns an empty object when no length was set.
		/// </summary>
		private JsonObject ProcessInputPayloadBuffer()
		{
			JsonObject ret = new JsonObject();

			if (mContentLength > 0)
			{
				// Content-Length counts the payload's UTF-8 bytes, not its characters.
				var buffer = new StringBuilder();
				for (int length = 0; length < mContentLength;)
				{
					int ch = mDebugger.StandardOutput.Read();
					if (ch < 0)
						break;
					buffer.Append((char)ch);
					// Adds each character's UTF-8 size: 'A' counts 1, 'é' (U+00E9) counts 2 and
					// '€' (U+20AC) counts 3. Each half of a surrogate pair counts 2, so an emoji
					// counts 4, which equals its UTF-8 byte length.
					length += ch < 0x80 ? 1 : ch < 0x800 || char.IsSurrogate((char)ch) ? 2 : 3;
				}
				var payload = buffer.ToString();

                // A body that is not a JSON object throws here and is logged by the reader loop; a
                // JSON null leaves the empty object.
                ret = (JsonObject) JsonNode.Parse(payload, null, new System.Text.Json.JsonDocumentOptions()) ?? ret;
                // A missing type gives an empty string, which matches no case.
                var type = ((string)ret["type"])?.ToLower() ?? "";

				switch (type)
				{
					case "response":
						ProcessResponse(ret);
						break;
					case "event":
						ProcessEvent(ret);
						break;
				}
			}
			return ret;
		}

		/// <summary>
		/// Module events add to Modules. A stopped event records the thread and sets the stopped
		/// flag, which releases WaitForBreakpointHit. All other events are ignored.
		/// </summary>
		private void ProcessEvent(JsonObject evt)
		{
			var eventname = ((string)evt["event"] ?? "").ToLower();

			switch (eventname)
			{
				case "module":
					Modules.Add(new DebuggerModule(evt));
					break;
				case "stopped":
					// A stopped event without a thread id stores -1, and later requests then send
					// -1 as their thread id.
					StoppedThreadId = (int?)evt["body"]?["threadId"] ?? -1;
					IsDebuggeeStopped = true;
					break;
			}
		}

		/// <summary>
		/// Gets a flag that tells whether the debuggee
		/// is stopped at a debug point.
		/// </summary>
		public bool IsDebuggeeStopped
		{
			get
			{
				return mIsDebuggeeStopped;
			}
			// Sets or resets the manual-reset event along with the flag, so waiters always see the
			// two in step.
			private set
			{
				mIsDebuggeeStopped = value;
				if (mIsDebuggeeStopped)
					mDebuggeeStoppedEvent.Set();
				else
					mDebuggeeStoppedEvent.Reset();
			}
		}

		public int StoppedThreadId { get; private set; }

		/// <summary>
		/// Waits up to the given number of seconds for a stopped event; for example, 3 waits at
		/// most 3000 ms. A negative timeout becomes zero, so the call only checks the current
		/// state. It returns the flag rather than the wait result, so the result is true whenever
		/// the debuggee is stopped by the time the call returns.
		/// </summary>
		public bool WaitForBreakpointHit(int timeoutInSeconds)
		{
			if (timeoutInSeconds < 0)
				timeoutInSeconds = 0;
			mDebuggeeStoppedEvent.WaitOne(timeoutInSeconds * 1000);
			return mIsDebuggeeStopped;
		}

		private void ProcessResponse(JsonObject response)
		{
			// Response objects share the same sequence
			// number as the request object.
			// so if we register each sequence of the message
			// in a lookup, we can retrieve it here and hook the 
			// response to it (reply).
			DebuggerMessage? msg = null;
			// The cast fails if the response lacks request_seq; a reply whose sequence is not
			// registered is dropped.
			var seq = (int)response["request_seq"];

			lock (mDispatchLookup)
			{
				mDispatchLookup.TryGetValue(seq, out msg);
			}
			if (msg != null)
			{
				msg.SetResponse(response);
			}
		}


		public string VsDBG { get; private set; }

		/**********************************************************************/

		/// <summary>
		/// Establish initial dialog with vsdbg
		/// </summary>
		/// <param name="adapterId"></param>
		public DebuggerMessage CreateInitialize(string adapterId = "coreclr")
		{
			// Returns the message without sending it. It declares 1-based lines and columns, which
			// matches the numbering DebuggeeStackFrame.GetLine uses.
			var dm = new DebuggerMessage(mSequence++, "request", "initialize");
			dm.AddArgument("adapterID", adapterId);
			dm.AddArgument("linesStartAt1", true);
			dm.AddArgument("columnsStartAt1", true);
			dm.AddArgument("pathFormat", "path");
			dm.AddArgument("supportsConfigurationDoneRequest", true);
			dm.AddArgument("supportsFunctionBreakpoints", true);
			dm.AddArgument("supportsEvaluateForHovers", true);
			dm.AddArgument("supportsConditionalBreakpoints", true);
			dm.AddArgument("supportsHitConditionalBreakpoints", true);
			dm.AddArgument("supportsLogPoints", true);
			dm.AddArgument("supportsCompletionsRequest", true);
			dm.AddArgument("supportsCancelRequest", true);
			dm.AddArgument("supportsRestartRequest", true);
			return dm;
		}

		/// <summary>
		/// Builds an attach request for the first process whose main module file name ends with
		/// exeName, ignoring case; for example, "app.exe" also matches "myapp.exe". Returns null
		/// when nothing matches. Processes whose modules cannot be read throw, and the empty catch
		/// skips them. Every process object is disposed in finally, including the matched one after
		/// its Id has been read.
		/// </summary>
		public DebuggerMessage? Attach(string exeName)
		{
			DebuggerMessage? ret = null;
			exeName = exeName.ToLower();

			// Search processes to find the application
			foreach (var p in Process.GetProcesses())
			{
				try
				{
					if (p.Modules == null)
					{
						// This process is not available.
						continue;
					}
					if (p.MainModule.FileName.ToLower().EndsWith(exeName))
					{
						ret = Attach(p.Id, exeName);
						break;
					}
				}
				catch
				{
				}
				finally
				{
					p.Dispose();
				}
			}
			return ret;
		}

		public DebuggerMessage Attach(int processId, string name)
		{
			// Clears the module list so the new session's module events rebuild it; the request is
			// only built, not sent.
			Modules.Clear();
			var dm = new DebuggerMessage(mSequence++, "request", "attach");
			dm.AddArgument("processId", processId);
			dm.AddArgument("type", "CoreCLR");
			dm.AddArgument("name", name);
			return dm;
		}

		/// <summary>
		/// Builds a launch request and clears the module list. For /apps/Demo.exe the name is Demo,
		/// program is the full path and cwd is /apps; a path with no directory gives an empty cwd.
		/// </summary>
		public DebuggerMessage Launch(string pathAndExeName, string type = "coreclr")
		{
			Modules.Clear();
			var dm = new DebuggerMessage(mSequence++, "request", "launch");
			// Launching code will launch a debugger. So we need
			// an external terminal.
			var ext = System.IO.Path.GetExtension(pathAndExeName);
			var app = System.IO.Path.GetFileName(pathAndExeName);
			var path = System.IO.Path.GetDirectoryName(pathAndExeName) ?? "";
			dm.AddArgument("name", app.Substring(0, app.Length - ext.Length));
			dm.AddArgument("type", type);
			dm.AddArgument("program", pathAndExeName);
			dm.AddArgument("cwd", path);
			dm.AddArgument("console", "externalTerminal");
			dm.AddArgument("stopAtEntry", false);
			return dm;
		}

		/// <summary>
		/// Builds a setBreakpoints request for one source file, with one entry per line number.
		/// Passing no lines sends an empty list, which in DAP leaves that file with no breakpoints.
		/// </summary>
		public DebuggerMessage SetBreakPoints(string pathAndFileName, params int[] lines)
		{
			var dm = new DebuggerMessage(mSequence++, "request", "setBreakpoints");
			var source = new JsonObject();
			source.Add("name", Path.GetFileName(pathAndFileName));
			source.Add("path", pathAndFileName);
			dm.AddArgument("source", source);
			// AddArgument would store a JsonArray as its string text, so the array goes straight
			// into the arguments object. The earlier AddArgument call for source created that
			// object.
			var arguments = (JsonObject)dm.Payload["arguments"];
			var breakpoints = new JsonArray();
			foreach (var line in lines)
			{
				var bp = new JsonObject();
				bp.Add("line", line);
				breakpoints.Add(bp);
			}
			arguments.Add("breakpoints", breakpoints);
			return dm;
		}

		/// <summary>
		/// Clears the stopped flag before sending, so a later WaitForBreakpointHit waits for the
		/// next stopped event, then awaits the adapter's reply. The request targets the thread from
		/// the last stopped event.
		/// </summary>
		public async Task Continue()
		{
			IsDebuggeeStopped = false;
			// get the thread ID

			var dm = new DebuggerMessage(mSequence++, "request", "continue");
			dm.AddArgument("threadId", StoppedThreadId);
			
			await SendMessageAsync(dm);
		}

		/// <summary>
		/// Builds, without sending, the same stackTrace request that GetStackTrace sends. Both
		/// throw unless the debuggee is stopped, and by default they ask for up to five frames from
		/// the top.
		/// </summary>
		public DebuggerMessage GetStackTraceRaw(int startFrame = 0, int levels = 5)
		{
			if (!IsDebuggeeStopped)
				throw new Exception("Debugger is not at a breakpoint.");

			// When we are at a breakpoint, that means
			// our application is frozen. In this case
			// the application is hanging on us.
			var dm = new DebuggerMessage(mSequence++, "request", "stackTrace");
			dm.AddArgument("threadId", StoppedThreadId);
			dm.AddArgument("startFrame", startFrame);
			dm.AddArgument("levels", levels);

			return dm;
		}

		public async Task<DebuggeeStackFrameCollection> GetStackTrace(int startFrame = 0, int levels = 5)
		{
			if (!IsDebuggeeStopped)
				throw new Exception("Debugger is not at a breakpoint.");

			// When we are at a breakpoint, that means
			// our application is frozen. In this case
			// the application is hanging on us.
			var raw = new DebuggerMessage(mSequence++, "request", "stackTrace");
			raw.AddArgument("threadId", StoppedThreadId);
			raw.AddArgument("startFrame", startFrame);
			raw.AddArgument("levels", levels);
			var response = await SendMessageAsync(raw);
			return new DebuggeeStackFrameCollection(this, response);
		}

		/// <summary>
		/// Clears the flag before sending next, so the stopped event produced by the step is not
		/// overwritten, then waits up to 3 seconds. The wait result is discarded, so callers check
		/// IsDebuggeeStopped to tell whether the step has finished.
		/// </summary>
		public async Task StepOver()
		{
			if (!IsDebuggeeStopped)
				throw new Exception("Debugger is not at a breakpoint.");

			var raw = new DebuggerMessage(mSequence++, "request", "next");
			raw.AddArgument("threadId", StoppedThreadId);

			IsDebuggeeStopped = false;
			SendMessage(raw);
			await Task.Run(()=>WaitForBreakpointHit(3));
		}

		/// <summary>
		/// Same sequence as StepOver, using the stepIn command.
		/// </summary>
		public async Task StepInto()
		{
			if (!IsDebuggeeStopped)
				throw new Exception("Debugger is not at a breakpoint.");

			var raw = new DebuggerMessage(mSequence++, "request", "stepIn");
			raw.AddArgument("threadId", StoppedThreadId);

			IsDebuggeeStopped = false;
			SendMessage(raw);
			await Task.Run(() => WaitForBreakpointHit(3));
		}

		/// <summary>
		/// Same sequence as StepOver, using the stepOut command.
		/// </summary>
		public async Task StepOut()
		{
			if (!IsDebuggeeStopped)
				throw new Exception("Debugger is not at a breakpoint.");

			var raw = new DebuggerMessage(mSequence++, "request", "stepOut");
			raw.AddArgument("threadId", StoppedThreadId);

			IsDebuggeeStopped = false;
			SendMessage(raw);
			await Task.Run(() => WaitForBreakpointHit(3));
		}

		/// <summary>
		/// Detatch
		/// </summary>
		/// <param name="restart"></param>
		/// <param name="terminate"></param>
		public async Task Detach(bool restart = false, bool terminate=false)
		{
			// Sends disconnect and waits for the reply with no timeout; terminateDebuggee asks the
			// adapter to end the debugged process as well.
			var raw = new DebuggerMessage(mSequence++, "request", "disconnect");
			raw.AddArgument("restart", restart);
			raw.AddArgument("terminateDebuggee", terminate);

			await SendMessageAsync(raw);
		}

		/// <summary>
		/// Builds, without sending, an evaluate request in the watch context for the given frame;
		/// DebuggeeStackFrame.Eval sends it.
		/// </summary>
		public DebuggerMessage Evaluate(string expression, int frameId)
		{
			if (!IsDebuggeeStopped)
				throw new Exception("Debugger is not at a breakpoint.");

			var raw = new DebuggerMessage(mSequence++, "request", "evaluate");
			raw.AddArgument("expression", expression);
			raw.AddArgument("frameId", frameId);
			raw.AddArgument("context", "watch");

			return raw;
		}

		/// <summary>
		/// Builds a configurationDone request, which carries no arguments.
		/// </summary>
		public DebuggerMessage ConfigurationDone()
		{
			return new DebuggerMessage(mSequence++, "request", "configurationDone");
		}
	}
}
