/*
 * Plays the web server's part for ASP.NET inside a console program. One request is built from a
 * verb, path, query and body and handed out through the HttpWorkerRequest overrides, and
 * CreateContext wraps it in an HttpContext. The static constructor runs once, before the first
 * instance, and records the application's root in the app domain. Responses come back through the
 * Send overrides: the status and the response content type are kept, bytes sent from memory
 * collect in a stream that Body decodes as UTF-8, and other headers, files and flushes are
 * dropped.
 */
using System;
using System.IO;
using System.Text;
using System.Web;

namespace Example
{
    /// <summary>
    /// The web server's part: one request of a method, path, query string and body, as the
    /// server would hand it to ASP.NET, with the response's status and body kept.
    /// </summary>
    public class HostRequest : HttpWorkerRequest
    {
        private readonly string verb;
        private readonly string path;
        private readonly string query;
        private readonly byte[] body;
        private readonly string contentType;
        private readonly MemoryStream output = new MemoryStream();

        /// <summary>
        /// The application is at the root of the site, as ASP.NET records it for the app domain
        /// it hosts.
        /// </summary>
        static HostRequest()
        {
            // ASP.NET reads these two app-domain keys as the application's virtual path and
            // physical folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", DotNetNuke.Common.Globals.ApplicationMapPath);
        }

        public HostRequest(string verb, string path, string query, string body = null, string contentType = null)
        {
            this.verb = verb;
            this.path = path;
            // A leading '?' is dropped so GetRawUrl adds exactly one; "?a=1" and "a=1" both give
            // "a=1".
            this.query = (query ?? "").TrimStart('?');
            this.body = Encoding.UTF8.GetBytes(body ?? "");
            // The length test comes first, so a null body never reaches TrimStart; " {...}" gives
            // JSON, and "a=1" gives form data.
            this.contentType = contentType ?? (this.body.Length > 0 && body.TrimStart().StartsWith("{") ? "application/json" : "application/x-www-form-urlencoded");
        }

        public int Status { get; private set; } = 200;
        public string ContentTypeSent { get; private set; }
        public string Body => Encoding.UTF8.GetString(output.ToArray());

        /// <summary>
        /// A context of this request, as the ASP.NET pipeline makes it.
        /// </summary>
        public HttpContext CreateContext() => new HttpContext(this) { ApplicationInstance = new HttpApplication() };

        public override string GetUriPath() => path;
        public override string GetFilePath() => path;
        /// <summary>
        /// Leading slashes are trimmed because Path.Combine returns a rooted second path on its
        /// own, dropping the site folder.
        /// </summary>
        public override string GetFilePathTranslated() => Path.Combine(DotNetNuke.Common.Globals.ApplicationMapPath, path.TrimStart('/'));
        public override string GetAppPath() => "/";
        public override string GetAppPathTranslated() => DotNetNuke.Common.Globals.ApplicationMapPath;
        public override string GetPathInfo() => "";
        public override string MapPath(string virtualPath) => Path.Combine(DotNetNuke.Common.Globals.ApplicationMapPath, (virtualPath ?? "").TrimStart('~', '/'));
        public override string GetQueryString() => query;
        /// <summary>
        /// Path "/x" with query "a=1" gives "/x?a=1"; an empty query adds no '?'.
        /// </summary>
        public override string GetRawUrl() => path + (query.Length == 0 ? "" : "?" + query);
        public override string GetHttpVerbName() => verb;
        public override string GetHttpVersion() => "HTTP/1.0";
        public override string GetRemoteAddress() => "127.0.0.1";
        public override int GetRemotePort() => 50000;
        public override string GetLocalAddress() => "127.0.0.1";
        public override int GetLocalPort() => 80;
        public override string GetServerName() => "localhost";
        public override byte[] GetPreloadedEntityBody() => body;
        /// <summary>
        /// The whole body is preloaded, so ASP.NET does not ask to read more of it.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() => true;

        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                // Content-Type is given only with a body; Content-Length is always given, "0" when
                // the body is empty.
                case HeaderContentType: return body.Length > 0 ? contentType : null;
                case HeaderContentLength: return body.Length.ToString();
                case HeaderHost: return "localhost";
                default: return null;
            }
        }

        public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Only the response Content-Type is kept; all other headers are ignored.
            if (index == HeaderContentType)
                ContentTypeSent = value;
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
        }

        public override void SendResponseFromMemory(byte[] data, int length) => output.Write(data, 0, length);

        /// <summary>
        /// Neither file overload writes to the output, so file content never appears in Body.
        /// </summary>
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
        }

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
        }
    }
}
