/*
 * Tests run one shared TestWebServer on a free loopback port, built once per test class by xUnit's
 * IClassFixture and shut down when the class finishes. Its pages echo the method, query and body
 * as JSON, return the raw body, throw, send a large 500 body, or alternate between 429 and 200. A
 * catch-all handler turns every unregistered path into a 404 with a sized text body. Each test
 * calls these pages through HttpClient, WebClientEx or WebClient helpers and checks status codes,
 * content types, bodies and error objects. Because the fixture is shared, the /limited counter
 * carries over between tests that call it.
 */
using System.Collections.Specialized;
using System.Data;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using BelroMex.Network;
using Microsoft.AspNetCore.Http;
using WPFExtensionLibrary.General;
using Xunit;

/// <summary>The project's WebServer on 127.0.0.1 with the pages the web client tests call.</summary>
public sealed class TestWebServer : IDisposable
{
    /// <summary>
    /// Counts calls to /limited across the fixture's lifetime. It is changed only through
    /// Interlocked, so the count stays exact even if requests overlap.
    /// </summary>
    int mLimited;

    public TestWebServer()
    {
        var port = Stubs.FreePort();
        Server = new WebServer(port);
        Server.RegisterPageHandler("/Items.csv", args =>
        {
            args.ResponseContentType = "text/csv";
            args.Write("id,name\n1,pen\n2,\"ink, blue\"\n");
        });
        Server.RegisterPageHandler("/echo", args =>
        {
            args.Status = 201;
            args.ResponseContentType = "application/json";
            // JsonValue.Create(...).ToJsonString() quotes and escapes the posted body, so the
            // reply stays valid JSON. The method and "who" values are inserted as they are. For
            // example, POST /echo?who=tester with the body "posted" gives
            // {"method":"POST","who":"tester","body":"posted"}.
            args.Write($"{{\"method\":\"{args.Request.HttpMethod}\",\"who\":\"{args.GetQueryValue("who")}\",\"body\":{JsonValue.Create(args.GetAllContentText()).ToJsonString()}}}");
        });
        Server.RegisterPageHandler("/raw", args => args.Write(args.GetAllContentText()));
        // The exception escapes the handler; the tests expect the server to answer it with 500.
        Server.RegisterPageHandler("/fails", args => throw new InvalidOperationException("handler failed"));
        Server.RegisterPageHandler("/large", args =>
        {
            args.Status = 500;
            // A 100000-character error body lets a test check that the client reads an error
            // response in full.
            WriteSized(args, new string('x', 100000));
        });
        Server.RegisterPageHandler("/limited", args =>
        {
            // every other call is refused with 429
            var refused = Interlocked.Increment(ref mLimited) % 2 == 1;
            // The first call raises the count to 1, and 1 % 2 == 1 gives 429; the second call
            // makes it 2 and gets 200. A client that retries once after a 429 therefore gets the
            // lines.
            args.Status = refused ? 429 : 200;
            WriteSized(args, refused ? "slow down" : "line 1\nline 2\n");
        });
        // Runs for each request. It returns at once when a registered page matched, leaving that
        // page's answer; otherwise it writes the 404.
        Server.Handler = args =>
        {
            if (args.RegisteredHandler != null)
                return;
            args.Status = 404;
            args.StatusDescription = "Not Found";
            args.ResponseContentType = "text/plain";
            WriteSized(args, "no page " + args.Path);
        };
    }

    /// <summary>A body with its Content-Length, which the clients' error paths read.</summary>
    static void WriteSized(HttpRequestArgs args, string text)
    {
        // text.Length equals the byte count only for ASCII text, and each caller passes ASCII.
        args.Context.Response.ContentLength64 = text.Length;
        args.Write(text);
    }

    public WebServer Server { get; }
    /// <summary>
    /// The path is appended to Server.Address without its leading slashes, so "/echo" and "echo"
    /// give the same URL.
    /// </summary>
    public string Url(string path) => Server.Address + path.TrimStart('/');

    public void Dispose() => Server.Shutdown();
}

public class WebTests : IClassFixture<TestWebServer>
{
    readonly TestWebServer mWeb;

    public WebTests(TestWebServer web) => mWeb = web;

    [Fact]
    public async Task WebServerAnswersWithHandlersStatusTypeAndBody()
    {
        using var http = new HttpClient();
        var page = await http.PostAsync(mWeb.Url("/echo?who=tester"), new StringContent("posted"));
        Assert.Equal((HttpStatusCode.Created, "application/json"), (page.StatusCode, page.Content.Headers.ContentType.MediaType));
        Assert.Equal("{\"method\":\"POST\",\"who\":\"tester\",\"body\":\"posted\"}", await page.Content.ReadAsStringAsync());

        var missing = await http.GetAsync(mWeb.Url("/nowhere"));
        Assert.Equal((HttpStatusCode.NotFound, "text/plain"), (missing.StatusCode, missing.Content.Headers.ContentType.MediaType));
        Assert.Equal("no page /nowhere", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ShutdownStopsTheServer()
    {
        using var web = new TestWebServer();
        // After Shutdown the port no longer accepts connections, so the request below must fail.
        web.Server.Shutdown();
        Assert.False(web.Server.IsRunning);
        using var http = new HttpClient();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(web.Url("/echo")));
    }

    [Fact]
    public async Task WebServerAnswersAFailedHandlerAndAMissingPage()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        Assert.Equal(HttpStatusCode.InternalServerError, (await http.GetAsync(mWeb.Url("/fails"))).StatusCode);

        // Has no handlers at all, which shows that an unconfigured server still answers a missing
        // page with 404.
        var bare = new WebServer(Stubs.FreePort());
        try
        {
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(bare.Address + "nowhere")).StatusCode);
        }
        finally
        {
            bare.Shutdown();
        }
    }

    [Fact]
    public void ExecuteGivesTheBodyOrTheErrorWithItsBody()
    {
        var client = new WebClientEx();
        // On failure, Result holds text containing the status, such as "(404)". Assert with a
        // prefix throws an Exception whose message includes the error body.
        var ok = client.Execute(c => c.DownloadString(mWeb.Url("/echo?who=me")));
        ok.Assert();
        Assert.Contains("\"who\":\"me\"", ok.Result);
        Assert.Equal("application/json", ok.ResponseHeaders["Content-Type"]);

        var failed = client.Execute(c => c.DownloadString(mWeb.Url("/nowhere")));
        Assert.IsType<WebException>(failed.Exception);
        Assert.Contains("(404)", failed.Result);
        Assert.Contains("no page /nowhere", Assert.Throws<Exception>(() => failed.Assert("fetch: ")).Message);
    }

    [Fact]
    public void ExecuteDeleteSendsDelete()
    {
        var client = new WebClientEx();
        // The echoed method shows the call went out as DELETE; the next line checks that the same
        // client is back to GET afterwards.
        var result = client.ExecuteDelete(c => c.DownloadString(mWeb.Url("/echo")));
        Assert.Equal("DELETE", (string)JsonNode.Parse(result.Result)["method"]);
        Assert.Equal("GET", (string)JsonNode.Parse(client.DownloadString(mWeb.Url("/echo")))["method"]);
    }

    [Fact]
    public void Execute429RetriesAfterTooManyRequests()
    {
        // Succeeds only if the first 429 from /limited is retried, whichever parity the shared
        // counter has.
        var result = new WebClientEx().Execute429(c => c.DownloadString(mWeb.Url("/limited")), 10);
        Assert.Null(result.Exception);
        Assert.Equal("line 1\nline 2\n", result.Result);
    }

    [Fact]
    public void UploadFileExSendsTheFileAndFieldsAsMultipart()
    {
        // The non-ASCII file name and field value must come back unchanged in the multipart body
        // that /raw echoes.
        var body = new WebClientEx().UploadFileEx(mWeb.Url("/raw"), Encoding.ASCII.GetBytes("file body"), "notes-é.txt",
            new NameValueCollection { { "kind", "{\"k\":\"ü\"}" } });
        Assert.Contains("name=\"file\"; filename=\"notes-é.txt\"\r\nContent-Type: application/octet-stream\r\n\r\nfile body\r\n", body);
        Assert.Contains("name=\"kind\"\r\n\r\n{\"k\":\"ü\"}\r\n", body);
    }

    [Fact]
    public async Task GetBodyAsJsonReadsAnAspNetCoreRequest()
    {
        var context = new DefaultHttpContext();
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"name\":\"pen\"}"));
        // Uses an in-memory request, so no server is involved.
        Assert.Equal("pen", (string)(await context.GetBodyAsJson())["name"]);
    }

    [Fact]
    public void GetCSVReadsADataTable()
    {
        // The page is registered as /Items.csv, so this lower-case request passes only if page
        // lookup ignores case. The quoted field must keep its comma, and the id column must be
        // typed int.
        var table = new WebClient().GetCSV(mWeb.Url("/items.csv"));
        Assert.Equal(new[] { "id", "name" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(typeof(int), table.Columns["id"].DataType);
        Assert.Equal((2, "ink, blue"), ((int)table.Rows[1]["id"], (string)table.Rows[1]["name"]));
    }

    [Fact]
    public void ReadChunkedDataRetriesAfterTooManyRequests()
    {
        var client = new WebClientEx();
        var lines = client.ReadChunkedData(mWeb.Url("/limited"), new JsonObject { ["q"] = 1 }, 3, 10);
        Assert.Equal(new[] { "line 1", "line 2" }, lines);
        // The client must send GET again after the chunked read.
        Assert.Equal("GET", (string)JsonNode.Parse(client.DownloadString(mWeb.Url("/echo")))["method"]);

        // no server at all: the connection's own error
        var refused = Assert.Throws<Exception>(() => client.ReadChunkedData($"http://127.0.0.1:{Stubs.FreePort()}/", new JsonObject(), 0));
        // The connection's WebException is kept as the InnerException.
        Assert.IsType<WebException>(refused.InnerException);
    }

    [Fact]
    public void RequestJsonGetsPostsAndReportsErrors()
    {
        var client = new WebClient();
        var get = client.RequestJson(mWeb.Url("/echo?who=reader"), null);
        Assert.Equal((200, "GET", "reader"), (get.StatusCode, (string)get.JPayload["method"], (string)get.JPayload["who"]));

        var post = client.RequestJson(mWeb.Url("/echo"), new JsonObject { ["n"] = 1 });
        Assert.Equal(("POST", 1), ((string)post.JPayload["method"], (int)JsonNode.Parse((string)post.JPayload["body"])["n"]));

        var missing = client.RequestJson(mWeb.Url("/nowhere"), null);
        Assert.Equal((404, 404), (missing.StatusCode, ((WebException)missing.Error).GetHttpStatus()));
        Assert.Equal("no page /nowhere", missing.Payload);

        Assert.Equal(new string('x', 100000), client.RequestJson(mWeb.Url("/large"), null).Payload);

        // Nothing listens on this port, so there is no HTTP status: StatusCode stays 0 and Error
        // holds the WebException.
        var refused = client.RequestJson($"http://127.0.0.1:{Stubs.FreePort()}/", null);
        Assert.Equal(0, refused.StatusCode);
        Assert.IsType<WebException>(refused.Error);
    }
}
