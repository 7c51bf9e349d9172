/*
 * Adds HTTP helpers around WebClient and an ASP.NET Core context: reading a request body as JSON,
 * downloading CSV into a DataTable, reading a streamed response line by line, and sending JSON
 * requests. Both request loops retry on status 429 or 529 with a pause that doubles each time.
 * Otherwise they turn a WebException into an exception, or into a failed ResponseJson that keeps
 * the server's error body. ResponseJson always holds a JsonObject, even when the body is not valid
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Net;
using System.Net.NetworkInformation;

using Microsoft.Win32;

using System.Text.Json;
using System.Text.Json.Nodes;
using BelroMex.General;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonNodeOptions = System.Text.Json.Nodes.JsonNodeOptions;
using BelroMex.Json;

namespace BelroMex.Network;

public static class WebClientExtension
{
  static readonly WebHeaderCollection EMPTY_HEADERS = new WebHeaderCollection();

  public static async Task<JsonObject> GetBodyAsJson(this Microsoft.AspNetCore.Http.HttpContext src)
  {
    byte[] buffer;
    // The body is copied in full before parsing, and an empty body gives an empty object.
    using (var ms = new MemoryStream())
    {
      await src.Request.Body.CopyToAsync(ms);
      buffer = ms.ToArray();
    }

    return buffer.ToJson();
  }

  public static DataTable GetCSV(this WebClient src, string url, bool includesHeader = true)
  {
    var text = src.DownloadString(url);
    General.CSVImporter importer = new();
    importer.ContainsHeaders = includesHeader;
    return importer.ConvertToDataTable(new StringReader(text));
  }

  /// <summary>
  /// With the defaults, a persistent overload waits 2, 4, 8, 16 and 32 seconds and then throws on
  /// the sixth failure.
  /// </summary>
  public static IEnumerable<string> ReadChunkedData(this WPFExtensionLibrary.General.WebClientEx src, string url, JsonObject payload, int retryCount = 5, int pauseTime = 2000)
  {
    string[] result = null;
    while (true)
    {
      try
      {
        // ToArray runs the lazy request inside the try so its failures are caught here, and each
        // retry starts the whole read again.
        result = ReadChunkedDataInternal(src, url, payload).ToArray();
      }
      catch (WebException wex)
      {
        // released whether the body is read or not; a failure without a response has none
        using var stream = wex.Response?.GetResponseStream();
        var errorMessage = "";
        var message = wex.Message + "\r\n";
        if (wex.Response?.ContentLength > 0)
        {
          var data = new byte[wex.Response.ContentLength];
          // a body larger than one read comes in several
          var read = stream.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
          errorMessage = Encoding.UTF8.GetString(data, 0, read);
          message += errorMessage;
        }

        if (wex.GetHttpStatus() is (529 or 429) && retryCount > 0)
        {
          retryCount--;
          Console.WriteLine("**** GOT AN OVERLOAD MESSAGE Waiting {0:N0} seconds", pauseTime/1000);
          Console.WriteLine("Waiting out {0}", message);
          Console.WriteLine();
          System.Threading.Thread.Sleep(pauseTime);
          pauseTime *= 2;
          continue;
        }

        // The message carries the server's error body, so callers see it without the response.
        throw new Exception(message, wex);
      }
      break;
    }
    return result;
  }

  /// <summary>
  /// The request is only sent when enumeration starts.
  /// </summary>
  private static IEnumerable<string> ReadChunkedDataInternal(this WPFExtensionLibrary.General.WebClientEx src, string url, JsonObject payload)
  {
    var response = src.GetWebResponse(url, payload.ToString());
    using (var stream = response.GetResponseStream())
    using (var reader = new StreamReader(stream))
    {
      string line = null;
      while ((line = reader.ReadLine()) != null)
      {
        yield return line;
      }
    }
  }

  public static ResponseJson RequestJson(this WebClient src, string url, JsonObject payload)
  {
    // No retries: one failed attempt yields the failed response.
    return src.RequestJson(url, payload, 0, 0);
  }


  public static ResponseJson RequestJson(this WebClient src, string url, JsonObject payload, int retryCount, int pauseTime)
  {
    ResponseJson responseValue;
    while (true)
    {
      try
      {
        string responseContent;
        // With no payload a plain GET is sent; otherwise the JSON text is uploaded, which
        // WebClient sends as POST.
        if (payload == null)
          responseContent = src.DownloadString(url);
        else
          responseContent = src.UploadString(url, payload.ToString());

        // Success is always recorded as 200 ok, whatever the real status was.
        responseValue = new ResponseJson(200, "ok", responseContent, src.ResponseHeaders ?? EMPTY_HEADERS);
      }
      catch (WebException wex)
      {
        // released whether the body is read or not; a failure without a response has none
        using var stream = wex.Response?.GetResponseStream();
        var errorMessage = "";

        // The retry check comes before the body is read, so a retried attempt's error body is
        // dropped with the stream.
        if (wex.GetHttpStatus() is (529 or 429) && retryCount > 0)
        {
          retryCount--;
          System.Threading.Thread.Sleep(pauseTime);
          pauseTime *= 2;
          continue;
        }

        if (wex.Response?.ContentLength > 0)
        {
          var data = new byte[wex.Response.ContentLength];
          // a body larger than one read comes in several
          var read = stream.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
          errorMessage = Encoding.UTF8.GetString(data, 0, read);
        }
        // A failure with no HTTP response, such as one that never connected, gets status 0.
        responseValue = new(wex.GetHttpStatus(), wex.Status.ToString(), errorMessage, wex.Response?.Headers ?? EMPTY_HEADERS, error: wex);
      }
      break;
    }

    return responseValue;
  }

  public static HttpWebResponse GetHttpResponse(this WebException src)
  {
    return src.Response as HttpWebResponse;
  }

  public static int GetHttpStatus(this WebException src)
  {
    return (int?)src.GetHttpResponse()?.StatusCode ?? 0;
  }


}

public class ResponseBase
{
  public string StatusDescription { get; private set; } = "";
  public ResponseBase(int statusCode, string statusDescription, string payload, WebHeaderCollection responseHeaders, Exception error = null)
  {
    StatusCode = statusCode;
    StatusDescription = statusDescription;
    Payload = payload;
    Error = error;
    ResponseHeaders = responseHeaders;
  }

  public int StatusCode { get; private set; }
  public WebHeaderCollection ResponseHeaders { get; private set; }
  public string Payload { get; private set; }
  public Exception Error { get; private set; }
}

public class ResponseJson : ResponseBase
{
  /// <summary>
  /// Any body that does not parse to a JSON object, including empty text or an array, is replaced
  /// by an object with error and payload properties. The literal null gives an empty object.
  /// </summary>
  public ResponseJson(int statusCode, string statusDescription, string payload, WebHeaderCollection responseHeaders, Exception error = null) : base(statusCode, statusDescription, payload, responseHeaders, error)
  {
    try
    {
      this.JPayload = (JsonObject)JsonNode.Parse(payload) ?? new JsonObject();
    }
    catch (Exception ex)
    {
      this.JPayload = new JsonObject();
      JPayload.Add("error", $"malformed payload for json: " + ex.Message);
      JPayload.Add("payload", payload.ToString());
    }
  }

  public JsonObject JPayload { get; set; }
}
