/*
 * Holds one DAP request as a JSON payload with seq, type, command and an optional arguments
 * object, and frames it with a Content-Length header for sending. It also carries the reply:
 * SetResponse runs on the reader thread, stores the response and signals the handle that
 * SendMessageAsync waits on.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace AIQA
{
	/// <summary>
	/// Debugger message.
	/// </summary>
	public class DebuggerMessage
	{
		/// <summary>
		/// Auto-reset, so one wait consumes the signal and a second wait on the same message
		/// blocks.
		/// </summary>
		AutoResetEvent mEvent = new AutoResetEvent(false);
		JsonObject? mArguments = null;

		public DebuggerMessage(int sequence, string requestType, string command)
		{
			Sequence = sequence;
			Payload.Add("seq", sequence);
			Payload.Add("type", requestType);
			Payload.Add("command", command);
		}

		public int Sequence { get; private set; }
		public JsonObject Payload { get; private set; } = new JsonObject();
		public WaitHandle Waiter { get { return mEvent; } }

		public JsonObject? Response { get; private set; } = null;

		public void SetResponse(JsonObject response)
		{
			Response = response;
			mEvent.Set();
		}

		/// <summary>
		/// Creates the arguments object on first use. Numbers and booleans keep their JSON type and
		/// a JsonObject is nested; anything else, JsonArray included, is stored as its ToString
		/// text, and null becomes a JSON null. A repeated name throws from JsonObject.Add.
		/// </summary>
		public void AddArgument(string name, object? value)
		{
			if (mArguments == null)
			{
				mArguments = new JsonObject();
				Payload.Add("arguments", mArguments);
			}
			if (value is Boolean)
				mArguments.Add(name, (Boolean)value);
			else if (value is Int32)
				mArguments.Add(name, (Int32)value);
			else if (value is Int64)
				mArguments.Add(name, (Int64)value);
			else if (value is float)
				mArguments.Add(name, (float)value);
			else if (value is double)
				mArguments.Add(name, (double)value);
			else if (value is JsonObject)
				mArguments.Add(name, (JsonObject)value);
			else
				mArguments.Add(name, value?.ToString());
		}

		public byte[] ToDAPProtocol()
		{
			var payloadText = Payload.ToString();

			var ret = new System.IO.MemoryStream();

			byte[] payload = Encoding.UTF8.GetBytes(payloadText);
			// The length counts UTF-8 bytes, not characters: a 40-character body containing one
			// 'é' gives 41.
			byte[] payloadLen = Encoding.UTF8.GetBytes($"Content-Length: {payload.Length}\r\n");

			ret.Write(payloadLen, 0, payloadLen.Length);
			payloadLen = Encoding.UTF8.GetBytes("\r\n");
			ret.Write(payloadLen, 0, payloadLen.Length);
			ret.Write(payload, 0, payload.Length);
			return ret.ToArray();
		}
	}

}
