/*
 * Turns a stackTrace response from DAP into a list of frames. Each frame keeps its owning DAP so
 * it can send evaluate requests for itself. Frame fields fall back to -1 or empty strings when the
 * adapter leaves them out.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AIQA
{
	public class DebuggeeStackFrameCollection : Collection<DebuggeeStackFrame>
	{
		public DebuggeeStackFrameCollection(DAP owner, JsonObject frameResponse)
		{
			Owner = owner;

			var command = ((string)frameResponse["command"] ?? "").ToLower();
			var type = ((string)frameResponse["type"] ?? "").ToLower();

			if (command != "stacktrace" || type != "response")
				throw new ArgumentException("The supplied JSON is not a FrameResponse object");

			// A missing body or stackFrames yields an empty collection.
			var frames = (JsonArray)frameResponse["body"]?["stackFrames"];
			if (frames == null)
			{
				frames = new JsonArray();
			}
			foreach (JsonObject frame in frames)
			{
				Add(new DebuggeeStackFrame(owner, frame));
			}
		}

		public DAP Owner { get; private set; }
	}

	public class DebuggeeStackFrame
	{
		public DebuggeeStackFrame(DAP owner, JsonObject frame)
		{
			Owner = owner;
			Line = (int?)frame["line"] ?? -1;
			Column = (int?)frame["column"] ?? -1;
			FrameID = (int?)frame["id"] ?? -1;
			Method = (string)frame["name"] ?? "";
			Source = (string)frame["source"]?["path"] ?? "";
		}

		public DAP Owner { get; private set; }
		public int Line { get; private set; }
		public int Column { get; private set; }
		public string Method { get; private set; }
		public int FrameID { get; private set; }
		public string Source { get; private set; }

		public string GetLine()
		{
			string? ret = null; 
			using (var sr = new System.IO.StreamReader(Source))
			{
				for (int x = 0; x < Line; x++)
					ret = sr.ReadLine();
			}
			return ret ?? "";
		}

		/// <summary>
		/// Evaluate throws unless the debuggee is stopped, and the reply is awaited with no
		/// timeout.
		/// </summary>
		public async Task<JsonObject> Eval(string expression)
		{
			var dm = Owner.Evaluate(expression, FrameID);
			return await Owner.SendMessageAsync(dm);
		}


		public override string ToString()
		{
			return $"in {Source} method {Method} line {Line}";
		}
	}
}
