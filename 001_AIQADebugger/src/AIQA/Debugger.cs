/*
 * Bridges a QA server reached over a WebSocket to a debug adapter process. Start launches the
 * adapter, sends it an initialize request, connects the socket and sends a hello event, then
 * leaves a background loop reading the server's messages. Each text message becomes a QAMessage.
 * RunAsync wraps the result or exception of RunCommandAsync in a reply that carries the message's
 * id and command, and SendAsync writes that reply back. mDap is assigned only in StartAsync, which
 * also starts the loop, so commands always find the adapter created.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AIQA
{
	/// <summary>
	/// Joins the QA server to the debug adapter: each command the server
	/// sends is run on the DAP and its result is sent back.
	/// </summary>
	public class Debugger
	{
		string mServer;
		string mUserEmail;
		string mProjectLocation;

		DAP? mDap;
		ClientWebSocket mSocket = new ClientWebSocket();

		public Debugger(string server, string userEmail, string projectLocation)
		{
			mServer = server;
			mUserEmail = userEmail;
			mProjectLocation = projectLocation;
		}

		/// <summary>
		/// Starts the debug adapter, connects to the QA server and
		/// returns once connected; commands are handled in the background.
		/// </summary>
		public void Start()
		{
			// Blocks until the hello is sent, so failures to start the adapter or to connect
			// surface to the caller here.
			StartAsync().GetAwaiter().GetResult();
		}

		private async Task StartAsync()
		{
			// The NETCOREDBG environment variable, when set, overrides the adapter bundled beside
			// the application.
			var path = Environment.GetEnvironmentVariable("NETCOREDBG")
				?? Path.Combine(AppContext.BaseDirectory, "netcoredbg", "netcoredbg.exe");
			mDap = new DAP(path);
			await mDap.SendMessageAsync(mDap.CreateInitialize());

			var address = new UriBuilder(mServer);
			if (address.Scheme == "http")
				address.Scheme = "ws";
			else if (address.Scheme == "https")
				address.Scheme = "wss";
			await mSocket.ConnectAsync(address.Uri, CancellationToken.None);

			var hello = new JsonObject();
			hello.Add("event", "hello");
			hello.Add("user_email", mUserEmail);
			hello.Add("project_location", mProjectLocation);
			await SendAsync(hello);

			// Runs without being awaited; per-message errors are caught inside the loop, so one
			// bad message does not end it.
			_ = Task.Run(ReceiveLoop);
		}

		private async Task SendAsync(JsonObject message)
		{
			var payload = Encoding.UTF8.GetBytes(message.ToJsonString());
			await mSocket.SendAsync(payload, WebSocketMessageType.Text, true, CancellationToken.None);
		}

		private async Task ReceiveLoop()
		{
			// The buffer is reused for each frame, and frames are collected in ms, so messages
			// longer than 8192 bytes are reassembled before parsing.
			var buffer = new byte[8192];
			while (mSocket.State == WebSocketState.Open)
			{
				try
				{
					var ms = new MemoryStream();
					WebSocketReceiveResult result;
					do
					{
						result = await mSocket.ReceiveAsync(buffer, CancellationToken.None);
						ms.Write(buffer, 0, result.Count);
					} while (!result.EndOfMessage);

					// Binary and close messages are read but ignored.
					if (result.MessageType == WebSocketMessageType.Text)
					{
						var message = new QAMessage((JsonObject)JsonNode.Parse(ms.ToArray())!);
						// Each reply is sent before the next message is read, so commands run one
						// at a time and sends never overlap.
						await SendAsync(await RunAsync(message));
					}
				}
				catch (Exception e)
				{
					// the message could not be read or answered.
					Console.WriteLine("QA Read Error: {0}", e.Message);
				}
			}
		}

		private async Task<JsonObject> RunAsync(QAMessage message)
		{
			var reply = new JsonObject();
			reply.Add("id", message.Id);
			reply.Add("command", message.Command);
			try
			{
				var body = await RunCommandAsync(message.Command, message.Message);
				reply.Add("success", true);
				reply.Add("body", body);
			}
			catch (Exception e)
			{
				reply.Add("success", false);
				reply.Add("message", e.Message);
			}
			return reply;
		}

		private async Task<JsonObject> RunCommandAsync(string command, JsonObject args)
		{
			var dap = mDap!;
			var body = new JsonObject();
			switch (command)
			{
				case "set_breakpoints":
					// Missing or non-integer lines throw, and that is reported as a failed reply.
					var lines = args["lines"]!.AsArray().Select(line => (int)line!).ToArray();
					return GetBody(await dap.SendMessageAsync(dap.SetBreakPoints(GetPath(args["file"]), lines)));
				case "launch":
					// Only a failed response matters here; GetBody throws on it, and the body is
					// discarded.
					GetBody(await dap.SendMessageAsync(dap.Launch(GetPath(args["program"]))));
					GetBody(await dap.SendMessageAsync(dap.ConfigurationDone()));
					break;
				case "attach":
					var process = args["process"]?.ToString() ?? "";
					// A numeric value is taken as a process id, so "1234" attaches by id while
					// "myapp" attaches by name.
					var attach = int.TryParse(process, out var processId)
						? dap.Attach(processId, ".NET Core Attach")
						: dap.Attach(process);
					if (attach == null)
						throw new Exception("process not found");
					GetBody(await dap.SendMessageAsync(attach));
					GetBody(await dap.SendMessageAsync(dap.ConfigurationDone()));
					break;
				case "wait":
					// Without seconds, the wait uses zero.
					body.Add("stopped", dap.WaitForBreakpointHit((int?)args["seconds"] ?? 0));
					break;
				case "stack_trace":
					var frames = new JsonArray();
					// Without levels, five frames are requested.
					foreach (var frame in await dap.GetStackTrace(0, (int?)args["levels"] ?? 5))
					{
						var jFrame = new JsonObject();
						jFrame.Add("source", frame.Source);
						jFrame.Add("method", frame.Method);
						jFrame.Add("line", frame.Line);
						jFrame.Add("column", frame.Column);
						jFrame.Add("text", frame.GetLine());
						frames.Add(jFrame);
					}
					body.Add("frames", frames);
					break;
				case "evaluate":
					var index = (int?)args["frame"] ?? 0;
					// index + 1 frames are fetched so that stack[index] exists; for frame 2, three
					// frames are requested. A shorter stack throws and is reported as a failure.
					var stack = await dap.GetStackTrace(0, index + 1);
					return GetBody(await stack[index].Eval((string)args["expression"]!));
				case "step_over":
					await dap.StepOver();
					body.Add("stopped", dap.IsDebuggeeStopped);
					break;
				case "step_into":
					await dap.StepInto();
					body.Add("stopped", dap.IsDebuggeeStopped);
					break;
				case "step_out":
					await dap.StepOut();
					body.Add("stopped", dap.IsDebuggeeStopped);
					break;
				case "continue":
					await dap.Continue();
					break;
				case "modules":
					var modules = new JsonArray();
					foreach (var module in dap.Modules)
					{
						var jModule = new JsonObject();
						jModule.Add("name", module.Name);
						jModule.Add("path", module.Path);
						jModule.Add("symbols_loaded", module.SymbolsLoaded);
						modules.Add(jModule);
					}
					body.Add("modules", modules);
					break;
				case "detach":
					// The adapter is told to terminate the debuggee only when terminate is true.
					await dap.Detach(false, (bool?)args["terminate"] ?? false);
					break;
				default:
					throw new Exception("unknown command: " + command);
			}
			return body;
		}

		/// <summary>
		/// A relative path is taken under the project location.
		/// </summary>
		private string GetPath(JsonNode? path)
		{
			// Path.Combine returns a rooted second argument unchanged, so "src/a.cs" under "/proj"
			// becomes "/proj/src/a.cs" while an absolute path is kept.
			return Path.Combine(mProjectLocation, (string)path!);
		}

		/// <summary>
		/// The body of an adapter's response; a failed response throws its message.
		/// </summary>
		private static JsonObject GetBody(JsonObject? response)
		{
			if ((bool?)response?["success"] != true)
				throw new Exception((string?)response?["message"] ?? "the debug adapter refused the request");
			// The body is cloned because a JsonNode that already has a parent cannot be added to
			// the reply. A missing or non-object body yields an empty object.
			return response!["body"]?.DeepClone() as JsonObject ?? new JsonObject();
		}
	}
}
