/*
 * Tests drive the AIQA Debugger from the server side of its websocket. QAServer listens on a free
 * loopback port, accepts the one websocket the hook opens, and exchanges JSON messages over it.
 * Each test first awaits the hook's hello event, then sends commands through SendAsync, which
 * stamps each with a rising id and checks that the reply echoes both the id and the command name.
 * One test runs the program's entry point against a saved settings file and scripted console
 * input. The others build a Debugger directly, then either step a small program through
 * breakpoints or check the error replies.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using AIQA;
using Xunit;

/// <summary>The QA server's side of the hook's websocket, for the tests.</summary>
sealed class QAServer : IDisposable
{
    readonly HttpListener mListener = new HttpListener();
    /// <summary>
    /// Completes with the first connection's websocket; every send and receive awaits it, so a call
    /// made before the hook connects just waits.
    /// </summary>
    readonly Task<WebSocket> mSocket;
    /// <summary>
    /// Last id handed out; SendAsync pre-increments it, so the first command gets id "1".
    /// </summary>
    int mId;

    public QAServer()
    {
        // FreePort releases the port it probed, so the port is only known to be free at that
        // moment; an HttpListener prefix must end with the slash.
        Address = $"http://127.0.0.1:{Stubs.FreePort()}/";
        mListener.Prefixes.Add(Address);
        mListener.Start();
        // Runs on the thread pool so the constructor returns at once, and accepts the first
        // request as a websocket with no subprotocol.
        mSocket = Task.Run(async () => (await (await mListener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
    }

    public string Address { get; }

    public async Task<JsonObject> ReceiveAsync()
    {
        var buffer = new byte[65536];
        // Reads once into a 65536-byte buffer; the token cancels the wait after 20 seconds, so a
        // silent hook fails the test instead of hanging it.
        var result = await (await mSocket).ReceiveAsync(buffer, new CancellationTokenSource(20000).Token);
        // Only the received bytes are decoded, and the message must be a JSON object or AsObject
        // throws.
        return JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).AsObject();
    }

    /// <summary>Sends a command with a new id and returns the hook's reply to it.</summary>
    public async Task<JsonObject> SendAsync(string command)
    {
        var message = JsonNode.Parse(command).AsObject();
        // The id goes out as a string, so the third call sends "3", and the reply's id is compared
        // as a string too.
        message["id"] = (++mId).ToString();
        await (await mSocket).SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default);
        var reply = await ReceiveAsync();
        // Comparing id and command as one tuple makes any other message arriving first, such as an
        // event, fail the test.
        Assert.Equal((mId.ToString(), (string)message["command"]), ((string)reply["id"], (string)reply["command"]));
        return reply;
    }

    public void Dispose() => mListener.Close();
}

public class AIQATests
{
    /// <summary>
    /// Each test instance points NETCOREDBG at the stubs/netcoredbg/netcoredbg path before any
    /// Debugger starts.
    /// </summary>
    public AIQATests() => Environment.SetEnvironmentVariable("NETCOREDBG", Stubs.Get("netcoredbg", "netcoredbg"));

    /// <summary>
    /// Each test gets its own temporary folder, so tests share no files.
    /// </summary>
    static string NewFolder()
    {
        // an accented letter in the paths the adapter sends back, two bytes in UTF-8
        var folder = Path.Combine(Path.GetTempPath(), "Démo-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public async Task StartKeepsSavedDefaultsOnEmptyAnswersAndSavesNewOnes()
    {
        using var server = new QAServer();
        var folder = NewFolder();
        var settings = Path.Combine(folder, "previous_settings.json");
        // The saved server address is this test's QAServer, so the hello sent on start reaches it.
        File.WriteAllText(settings, $"{{\"server\":\"{server.Address}\",\"user_email\":\"old@mail.example\",\"project_location\":\"/old\"}}");
        var cwd = Directory.GetCurrentDirectory();
        var input = Console.In;
        try
        {
            // The entry point uses previous_settings.json in the current folder, so the folder is
            // switched for the call and restored in finally; tests run one at a time, so no other
            // test sees the switch.
            Directory.SetCurrentDirectory(folder);
            // The first empty answer keeps the saved server, the second line gives a new email,
            // and the later empty lines keep the saved answers, which the asserts check for the
            // project location.
            Console.SetIn(new StringReader("\nnew@mail.example\n\n\n"));
            // Runs the AIQA program's entry point by reflection with no arguments; the hello is
            // awaited only after it returns.
            typeof(Debugger).Assembly.EntryPoint.Invoke(null, new object[] { Array.Empty<string>() });
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
            Console.SetIn(input);
        }

        var hello = await server.ReceiveAsync();
        Assert.Equal(("hello", "new@mail.example", "/old"), ((string)hello["event"], (string)hello["user_email"], (string)hello["project_location"]));
        var saved = JsonNode.Parse(File.ReadAllText(settings));
        Assert.Equal((server.Address, "new@mail.example", "/old"), ((string)saved["server"], (string)saved["user_email"], (string)saved["project_location"]));
    }

    [Fact]
    public async Task QAServerDrivesADebuggingSession()
    {
        using var server = new QAServer();
        var folder = NewFolder();
        File.WriteAllLines(Path.Combine(folder, "Demo.cs"), new[] {
            "class Demo", "{", "    static void Main()", "    {", "        int a = 1;", "        int b = a + 2;", "        System.Console.WriteLine(b);", "    }", "}" });
        // The folder holds only Demo.cs, while the launch below names Demo.dll, which the modules
        // reply later places in this same folder.
        new Debugger(server.Address, "qa@mail.example", folder).Start();
        Assert.Equal("hello", (string)(await server.ReceiveAsync())["event"]);

        // Sends a command, fails the test with the reply's message unless success is true, and
        // returns the body.
        async Task<JsonNode> Body(string command)
        {
            var reply = await server.SendAsync(command);
            Assert.True((bool)reply["success"], (string)reply["message"]);
            return reply["body"];
        }
        // Line number, source text and method name of the innermost stack frame.
        async Task<(int, string, string)> Top()
        {
            var frame = (await Body("{\"command\":\"stack_trace\"}"))["frames"][0];
            return ((int)frame["line"], (string)frame["text"], (string)frame["method"]);
        }

        // The lines are given out of order, 7 and then 5; the count of 2 shows that both were
        // accepted.
        Assert.Equal(2, (await Body("{\"command\":\"set_breakpoints\",\"file\":\"Demo.cs\",\"lines\":[7,5]}"))["breakpoints"].AsArray().Count);
        await Body("{\"command\":\"launch\",\"program\":\"Demo.dll\"}");
        Assert.True((bool)(await Body("{\"command\":\"wait\",\"seconds\":10}"))["stopped"]);
        Assert.Equal((5, "        int a = 1;", "Main"), await Top());
        // A constant expression evaluates while stopped, but the local a is refused with a message
        // naming it.
        Assert.Equal("21", (string)(await Body("{\"command\":\"evaluate\",\"expression\":\"(1 + 2) * 7\"}"))["result"]);
        var refused = await server.SendAsync("{\"command\":\"evaluate\",\"expression\":\"a\"}");
        Assert.False((bool)refused["success"]);
        Assert.Contains("cannot evaluate 'a'", (string)refused["message"]);

        Assert.True((bool)(await Body("{\"command\":\"step_over\"}"))["stopped"]);
        Assert.Equal((6, "        int b = a + 2;", "Main"), await Top());
        var module = (await Body("{\"command\":\"modules\"}"))["modules"][0];
        Assert.Equal(("Demo.dll", Path.Combine(folder, "Demo.dll")), ((string)module["name"], (string)module["path"]));

        await Body("{\"command\":\"continue\"}");
        Assert.True((bool)(await Body("{\"command\":\"wait\",\"seconds\":10}"))["stopped"]);
        Assert.Equal(7, (await Top()).Item1);
        await Body("{\"command\":\"detach\",\"terminate\":true}");
    }

    [Fact]
    public async Task UnknownCommandsAndStackTracesWhileRunningFail()
    {
        using var server = new QAServer();
        new Debugger(server.Address, "qa@mail.example", NewFolder()).Start();
        await server.ReceiveAsync();

        // An unknown command fails with a message naming it, and stack_trace fails while nothing
        // is launched or stopped.
        var unknown = await server.SendAsync("{\"command\":\"rewind\"}");
        Assert.Equal((false, "unknown command: rewind"), ((bool)unknown["success"], (string)unknown["message"]));
        var stack = await server.SendAsync("{\"command\":\"stack_trace\"}");
        Assert.Equal((false, "Debugger is not at a breakpoint."), ((bool)stack["success"], (string)stack["message"]));
    }
}
