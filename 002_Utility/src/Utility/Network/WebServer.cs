/*
 * Runs a small HTTP server on a background thread that routes each request by lowercased path to a
 * registered page handler and to an optional catch-all Handler. The listener thread takes one
 * request at a time and hands it to a task, so handlers run concurrently, and the page table is
 * guarded by a lock. HttpRequestArgs wraps the request and writes the response, sending the status
 * and content type once, before the first bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BelroMex.Network;

public class WebServer
{
  public string DefaultResponseContentType { get; set; } = "text/html";
  public ProcessRequest Handler { get; set; } = null;

  public bool IsRunning { get; private set; } = true;

  private HttpListener mListener;
  private Thread mThreadRequestHandler;
  Dictionary<string, Action<HttpRequestArgs>> mPageHandlers;

  public WebServer(int port):this("127.0.0.1",port)
  {  }

  /// <summary>
  /// The server starts listening as soon as it is constructed; the one-argument constructor binds
  /// to loopback only.
  /// </summary>
  public WebServer(string host, int port)
  {
    mPageHandlers = new Dictionary<string, Action<HttpRequestArgs>>();

    this.Port = port;
    mThreadRequestHandler = new Thread(ExecuteListen);
    mListener = new HttpListener();
    this.Address = $"http://{host}:{port}/";
    mListener.Prefixes.Add(this.Address);
    mListener.Start();
    mThreadRequestHandler.IsBackground = true;
    mThreadRequestHandler.Start();
  }

  /// <summary>
  /// Errors are logged and the loop goes on; it ends when IsRunning is false or the thread is
  /// aborted.
  /// </summary>
  private void ExecuteListen(object obj)
  {
    while (this.IsRunning)
    {
      try
      {
        ExecuteListenEx();
      }
      catch (ThreadAbortException)
      {
        mListener.Stop();
        return;
      }
      catch (Exception e)
      {
        Console.WriteLine($"Http Listener Error: {e}");
      }
    }
  }

  public void RegisterPageHandler(string path, Action<HttpRequestArgs> callback)
  {
    lock(mPageHandlers)
    {
      mPageHandlers[path.ToLower()] = callback;
    }
  }

  public void UnregisterPageHandler(string path)
  {
    lock(mPageHandlers)
    {
      mPageHandlers.Remove(path.ToLower());
    }
  }

  public Action<HttpRequestArgs> GetRegisteredPage(HttpListenerContext ctx)
  {
    string key = ctx.Request.Url.AbsolutePath.ToLower();
    Action<HttpRequestArgs> result = null;
    lock(mPageHandlers)
    {
        mPageHandlers.TryGetValue(key, out result);
    }
    return result;
  }

  public string Address { get; private set; }

  public int Port { get; private set; }

  private void ExecuteListenEx()
  {
    // the blocking GetContext can miss Stop on Linux and hang Shutdown; the async one completes
    var ctx = mListener.GetContextAsync().GetAwaiter().GetResult();
    var args = new HttpRequestArgs(ctx, GetRegisteredPage(ctx));

    // Handing the request to a task lets this thread go back to waiting for the next one.
    if(this.Handler != null || args.RegisteredHandler != null)
    {
      args.ResponseContentType = this.DefaultResponseContentType;
      Task.Run(() => this.DoProcessRequest(args));
    }
    else
    {
      // no page handles the path
      ctx.Response.StatusCode = 404;
      ctx.Response.Close();
    }
  }

  void DoProcessRequest(HttpRequestArgs args)
  {
    args.ResponseContentType = this.DefaultResponseContentType;
    try
    {
      // The page handler runs before the catch-all one, and both run when both are set.
      args.RegisteredHandler?.Invoke(args);
      this.Handler?.Invoke(args);
    }
    catch (Exception e)
    {
      // the request is still answered, as failed
      Console.WriteLine($"Http Handler Error: {e}");
      // This status reaches the client only if nothing was written yet, since the headers go out
      // once.
      args.Status = 500;
      args.StatusDescription = "Internal Server Error";
    }

    args.SetResponseHeaders();
    // Closing the output stream ends the response.
    args.Context.Response.OutputStream.Close();
  }

  /// <summary>
  /// Stop ends the wait for a request, and Join then waits for the listener thread to leave its
  /// loop.
  /// </summary>
  public void Shutdown()
  {
    mListener.Stop();
    this.IsRunning = false;
    mThreadRequestHandler.Join();
  }
}

public class HttpRequestArgs
{
  public Action<HttpRequestArgs> RegisteredHandler { get; private set; } = null;

  private byte[] mAllContent = null;
  private bool mHeadersSent = false;

  public string ResponseContentType { get; set; } = "";
  public HttpRequestArgs(HttpListenerContext context, Action<HttpRequestArgs> handler)
  {
    this.Context = context;
    this.Request = context.Request;
    // Path is lowercased like the page table keys, so matching ignores case.
    this.Path = context.Request.Url.AbsolutePath.ToLower();
    if(context.Request.QueryString != null)
      this.QueryParamNames = context.Request.QueryString.AllKeys;
    this.RegisteredHandler = handler;
  }


  public string[] QueryParamNames { get; private set; } = [];

  public HttpListenerContext Context { get; private set; }

  public HttpListenerRequest Request { get; private set; }

  public int Status { get; set; } = 200;
  public string StatusDescription { get; set; } = "OK";

  /// <summary>
  /// The body stream can be read only once, so the first call keeps the bytes for later calls.
  /// </summary>
  public byte[] GetAllContent()
  {
    if(mAllContent == null)
    {
      using (var ms = new MemoryStream())
      {
        this.Request.InputStream.CopyTo(ms);
        mAllContent = ms.ToArray();
      }
    }
    return mAllContent;
  }

  public string GetAllContentText()
  {
    var buffer = this.GetAllContent();
    return System.Text.Encoding.UTF8.GetString(buffer ?? Array.Empty<byte>());
  }

  public void Write(string text)
  {
    var buffer = System.Text.Encoding.UTF8.GetBytes(text);
    this.Write(buffer);
  }
  public void WriteLine(string text)
  {
    this.Write(text+"\r\n");
  }

  public void Write(byte[] buffer)
  {
    // the status and content type go out with the first bytes written
    this.SetResponseHeaders();
    Context.Response.OutputStream.Write(buffer, 0, buffer.Length);
  }

  internal void SetResponseHeaders()
  {
    // they went out with the first bytes written
    if (mHeadersSent)
      return;
    mHeadersSent = true;
    Context.Response.StatusCode = this.Status;
    Context.Response.StatusDescription = this.StatusDescription;
    Context.Response.ContentType = this.ResponseContentType;
  }

  public string Path { get; private set; }

  /// <summary>
  /// Gives null when the name is absent from the query string.
  /// </summary>
  public string GetQueryValue(string name)
  {
    return this.Context.Request.QueryString[name];
  }
}
