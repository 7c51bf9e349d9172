/*
 * Tests the Service Broker client and server against a Python script on a free port, started once
 * for the class through IClassFixture. SBServer reads requests from a named queue and passes each
 * to its RequestEvent handler, and the Reply set there goes back to the SBClient that sent the
 * request. Each test stops its server in finally.
 */
using System.Diagnostics;
using BelroMex.SqlServerServiceBroker;
using Xunit;

/// <summary>Starts the stand-in SQL Server (stubs/sqlserver) on a free port for the tests.</summary>
public sealed class SqlServerStandIn : IDisposable
{
    readonly Process mProcess;

    public SqlServerStandIn()
    {
        var port = Stubs.FreePort();
        // Standard output is redirected so the next line can wait for the script's first line
        // before any test connects.
        mProcess = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{Stubs.Get("sqlserver", "sqlserver.py")} {port}") { RedirectStandardOutput = true });
        mProcess.StandardOutput.ReadLine();     // listening
        ConnectionString = $"Data Source=127.0.0.1,{port};User ID=sa;Password=stand-in;Encrypt=false";
    }

    public string ConnectionString { get; }

    /// <summary>
    /// Kill ends the script when xUnit disposes the fixture after the class's tests.
    /// </summary>
    public void Dispose() => mProcess.Kill();
}

public class ServiceBrokerTests : IClassFixture<SqlServerStandIn>
{
    readonly string mConnection;

    public ServiceBrokerTests(SqlServerStandIn sql) => mConnection = sql.ConnectionString;

    SBServer Serve(string queue, Action<SBServerRequestEvent> handler) =>
        new SBServer(queue, mConnection) { RequestEvent = handler };

    [Fact]
    public void ServerRepliesToClient()
    {
        // The handler sets Reply on the event, and Send returns that reply, here the upper-cased
        // request.
        var server = Serve("orders", e => e.Reply = e.Request.ToUpper());
        try
        {
            Assert.Equal("PLACE ORDER 7", new SBClient("orders", mConnection).Send("place order 7"));
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void QueuesDoNotMix()
    {
        var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var second = Serve("second", e => { seen.Enqueue(e.Request); e.Reply = "second got " + e.Request; });
        try
        {
            // a request waits on the queue "first", which no server reads
            var waiting = Task.Run(() => new SBClient("first", mConnection).Send("a"));
            Thread.Sleep(500);
            Assert.Equal("second got b", new SBClient("second", mConnection).Send("b"));
            Assert.Equal(new[] { "b" }, seen);
            // Only the request on the second queue reached a handler, and the send on first is
            // still waiting.
            Assert.False(waiting.IsCompleted);
        }
        finally
        {
            second.Stop();
        }
    }

    [Fact]
    public void FailingHandlerReachesErrorEvent()
    {
        var failed = new TaskCompletionSource<Exception>();
        var server = Serve("failing", e => throw new InvalidOperationException("cannot handle " + e.Request));
        // An exception thrown by the handler reaches ErrorEvent with its own message, while the
        // client's Send runs in the background.
        server.ErrorEvent = ex => failed.TrySetResult(ex);
        try
        {
            _ = Task.Run(() => new SBClient("failing", mConnection).Send("job 1"));
            Assert.True(failed.Task.Wait(20000));
            Assert.Equal("cannot handle job 1", failed.Task.Result.Message);
        }
        finally
        {
            server.Stop();
        }
    }
}
