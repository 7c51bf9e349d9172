/*
 * Extends WebClient with a per-request timeout, a cookie container kept across requests, and an
 * HTTP method that can be overridden. Extension helpers POST raw payloads, run a call and capture
 * a WebException in an ExecuteResult instead of throwing, retry while the server answers 429, and
 * build multipart/form-data uploads by hand. POST and DELETE helpers set OverrideMethod for their
 * own requests and then restore the previous value.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace WPFExtensionLibrary.General
{
    public class WebClientEx : WebClient
    {
        /// <summary>
        /// When this is null or empty, WebClient chooses the method for each call.
        /// </summary>
        public string OverrideMethod { get; set; } = null;
        /// <summary>
        /// Milliseconds, applied to each HttpWebRequest; 100000 is 100 seconds.
        /// </summary>
        public int Timeout { get; set; } = 100000;

        /// <summary>
        /// Every request from this client uses the same container, so cookies set by one response
        /// are sent with later requests.
        /// </summary>
        public CookieContainer Cookies { get; private set; } = new CookieContainer();

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);

            // Only HTTP and HTTPS addresses produce an HttpWebRequest, which the next lines
            // require.
            var httpWebRequest = request as HttpWebRequest;

            httpWebRequest.Timeout = Timeout;
            httpWebRequest.CookieContainer = Cookies;

            if (!String.IsNullOrEmpty(OverrideMethod))
                request.Method = OverrideMethod;

            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            return base.GetWebResponse(request, result);
        }

        public WebResponse GetWebResponse(string url, string payload)
        {
            return GetWebResponse(new Uri(url), payload);
        }

        public WebResponse GetWebResponse(string url, byte[] payload)
        {
            return GetWebResponse(new Uri(url), payload);
        }

        public WebResponse GetWebResponse(Uri address, string payload)
        {
            return GetWebResponse(address, Encoding.UTF8.GetBytes(payload));
        }

        /// <summary>
        /// The caller owns the returned WebResponse and must dispose it. A non-success status
        /// surfaces as a WebException from GetResponse.
        /// </summary>
        public WebResponse GetWebResponse(Uri address, byte[] payload)
        {
            var method = OverrideMethod;
            OverrideMethod = "POST";

            var request = GetWebRequest(address);
            OverrideMethod = method;        //  only this request is a POST

            using (Stream stream = request.GetRequestStream())
            {                
                stream.Write(payload, 0, payload.Length);
            }

            return request.GetResponse();
        }
    }

    public static class WebClientExtension
    {
        /// <summary>
        /// Only a WebClientEx gets DELETE. A plain WebClient runs the callback with its own
        /// methods.
        /// </summary>
        public static ExecuteResult ExecuteDelete(this WebClient src, Func<WebClient, string> callback)
        {
            var wc = src as WebClientEx;
            var method = wc?.OverrideMethod;
            if(wc != null)
                wc.OverrideMethod = "DELETE";
            var result = Execute(src, callback);
            if(wc != null)
                wc.OverrideMethod = method;     //  only this call's requests are DELETEs
            return result;
        }

        public static ExecuteResult Execute(this WebClient src, Func<WebClient, string> callback)
        {
            ExecuteResult result = null;
            try
            {
                result = new ExecuteResult(callback(src));
                // Response headers are recorded only when the call succeeds.
                result.ResponseHeaders = src.ResponseHeaders;
            }
            catch (WebException ex)
            {
                if(ex.Response == null)
                {
                    result = new ExecuteResult(ex.Message, ex);
                }
                else
                {
                    // When the server sent an error body, it follows the exception message after a
                    // CRLF, so the caller sees the server's explanation.
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                        result = new ExecuteResult(ex.Message + "\r\n" + reader.ReadToEnd(), ex);
                }
            }

            return result;
        }

        /// <summary>
        /// A rate limit is detected by "(429)" in the WebException message. The call is repeated
        /// with no retry limit, waiting timeout milliseconds before each retry.
        /// </summary>
        public static ExecuteResult Execute429(this WebClient src, Func<WebClient, string> callback, int timeout = 5000)
        {
            ExecuteResult result = src.Execute(callback);
            while(result.Exception is WebException && result.Exception.Message.Contains("(429)"))
            {
                Thread.Sleep(timeout);
                result = Execute(src, callback);
            }
            return result;
        }

        /// <summary>
        /// WebClient has an instance DownloadString(string), which C# prefers over an extension
        /// method. This one runs only when called as WebClientExtension.DownloadString(client,
        /// address), and it decodes the bytes as UTF-8.
        /// </summary>
        public static string DownloadString(this WebClient src, string address)
        {
            return Encoding.UTF8.GetString(src.DownloadData(address));
        }

        /// <summary>
        /// text is a composite format string, so literal braces in it must be doubled. Values
        /// passed as data may contain braces.
        /// </summary>
        public static void WriteString(this MemoryStream stream, string text = "", params object[] data)
        {
            var bytes = Encoding.UTF8.GetBytes(String.Format(text, data));

            stream.Write(bytes, 0, bytes.Length);
        }

        public static void WriteLineString(this MemoryStream stream, string text = "", params object[] data)
        {
            WriteString(stream, text + "\r\n", data);
        }

        public static string UploadFileEx(
            this WebClient src, 
            string url,
            byte[] fileData, 
            string fileName, 
            NameValueCollection data = null,
            string overrideContentType = "application/octet-stream")
        {
            // A new GUID per upload keeps the boundary from matching text in the file or the
            // fields.
            var boundary = "------------------------" + Guid.NewGuid().ToString();

            src.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;

            MemoryStream stream = new MemoryStream();

            stream.WriteLineString("--" + boundary);
            // The file name is passed as a format argument, so braces in it are written unchanged.
            stream.WriteLineString("Content-Disposition: form-data; name=\"file\"; filename=\"{0}\"", fileName);
            stream.WriteLineString("Content-Type: " + overrideContentType);
            // The blank line ends the part headers, and the file bytes follow.
            stream.WriteLineString();

            stream.Write(fileData, 0, fileData.Length);

            // A CRLF closes the file data before the next boundary line.
            stream.WriteLineString();

            if (data != null)
            {

                foreach (string keyName in data)
                {
                    stream.WriteLineString("--" + boundary);
                    stream.WriteLineString("Content-Disposition: form-data; name=\"{0}\"", keyName);
                    stream.WriteLineString();
                    // The field value goes in as an argument, so braces in it are not read as
                    // format items.
                    stream.WriteLineString("{0}", data[keyName]);
                }
            }

            // The closing boundary ends with "--", which marks the last part.
            stream.WriteLineString("--" + boundary + "--");

            try
            {
                // UploadData sends the body as POST unless a WebClientEx has OverrideMethod set.
                var result = src.UploadData(url, stream.ToArray());

                return Encoding.UTF8.GetString(result);
            }
            catch(WebException ex)
            {
                string errorString = null;
                if (ex.Response != null)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        errorString = reader.ReadToEnd();
                    }
                }
                // The server's error body becomes the message when there is one. Otherwise the
                // WebException message is used, and the WebException is kept as the inner
                // exception.
                if(errorString != null)
                    throw new Exception(errorString, ex);
                else
                    throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the whole file into memory and sends only its name part, without the directory.
        /// </summary>
        public static string UploadFileEx(this WebClient src, string url, string fileName, NameValueCollection data = null)
        {
            return UploadFileEx(src, url, System.IO.File.ReadAllBytes(fileName), Path.GetFileName(fileName), data);
        }
    }

    public class ExecuteResult
    {
        public Exception Exception { get; private set; } = null;

        public ExecuteResult(string result)
            : this(result, null)
        {
        }

        public ExecuteResult(string result, Exception ex)
        {
            this.Result = result;
            this.Exception = ex;
        }

        /// <summary>
        /// Does nothing when the call succeeded. With a positive delay, it prints the error and
        /// sleeps first, then throws with the message, the error and the result text.
        /// </summary>
        public void Assert(string message = "", int delay = -1)
        {
            if(Exception != null)
            {
                if(delay > 0)
                {
                    Console.WriteLine($"Error: {message}{Exception.Message} waiting {delay}ms");
                    Thread.Sleep(delay);
                }
                throw new Exception(message + Exception.Message + "\r\n" + Result, Exception);
            }
        }

        public string Result { get; set; }
        public WebHeaderCollection ResponseHeaders { get; set; }

        public override string ToString()
        {
            string result = "";
            // On failure, the error line comes first, followed by the result text, which holds the
            // server's error body if there was one.
            if (Exception != null)
                result += "Error " + Exception.Message + ":\r\n";
            result += Result;
            return result;
        }
    }
}
