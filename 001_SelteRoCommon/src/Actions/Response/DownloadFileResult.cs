/*
 * Streams a file to the client, either as a download or for inline display. The stream passed in
 * is closed by WriteStream after copying, and closed again by the finalizer when the object is
 * collected. Execute clears the response, picks the content type from the extension, sets
 * Content-Disposition and, when the size is known, Content-Length. It then copies the stream in
 * chunks and closes the response.
 */
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.IO;
using System;
using System.IO;

namespace SelteRo.Common.Actions.Response
{
    public class DownloadFileResult : IActionResult
    {
        private readonly Stream fileStream;
        private readonly string fileName;
        private readonly long fileSize;
        private readonly bool forceDownload;
        private readonly string fileExtension;

        /// <summary>
        /// A negative fileSize, such as the default -1, leaves out the Content-Length header.
        /// </summary>
        public DownloadFileResult(Stream fileStream, string fileName, string fileExtension, long fileSize = -1, bool forceDownload = true)
        {
            this.fileStream = fileStream ?? throw new ArgumentNullException(nameof(fileStream));
            this.fileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
            this.fileSize = fileSize;
            this.forceDownload = forceDownload;
            this.fileExtension = fileExtension;
        }

        public void Execute(System.Web.HttpContext httpContext, ActionContext context)
        {
            httpContext.Response.Clear();
            httpContext.Response.ContentType = "application/octet-stream";
            if (!string.IsNullOrEmpty(fileExtension))
            {
                httpContext.Response.ContentType = MimeUtils.GetMimeType(fileExtension);
            }

            if (forceDownload)
            {
                // Path.GetFileName drops any directory part, so "docs/report.pdf" is sent as
                // report.pdf.
                httpContext.Response.AddHeader("Content-Disposition",
                    "attachment;filename=\"" + Path.GetFileName(this.fileName) + "\"");
            }
            else
            {
                httpContext.Response.AddHeader("Content-Disposition",
                    "inline;filename=\"" + Path.GetFileName(this.fileName) + "\"");
            }

            if (this.fileSize >= 0)
                httpContext.Response.AddHeader("Content-Length", this.fileSize.ToString());
            WriteStream(context, httpContext.Response);
            httpContext.Response.Flush();
            httpContext.Response.Close();
        }

        public string ToJson(ActionContext context)
        {
            throw new System.NotSupportedException();
        }

        private void WriteStream(ActionContext actionContext, System.Web.HttpResponse httpResponse)
        {
            int BUFFER_SIZE = 4096;
            byte[] buffer = new byte[BUFFER_SIZE];

            // The script timeout is lifted for the copy so large files are not cut off, and is
            // restored in the finally block.
            int timeout = System.Web.HttpContext.Current.Server.ScriptTimeout;
            System.Web.HttpContext.Current.Server.ScriptTimeout = int.MaxValue;
            try
            {
                // Rewinds seekable streams so that a stream already read from is sent from its
                // start; a non-seekable stream is sent from its current position and only logged.
                if (fileStream.CanSeek)
                {
                    fileStream.Position = 0;
                    fileStream.Seek(0, SeekOrigin.Begin);
                }
                else
                {
                    actionContext.Log(ElveZa.Logging.eLogLevel.INFO, () => $"Filestream for file '{fileName}' of type {fileStream.GetType().Name} does not support seeking.");
                }

                if (httpResponse.IsClientConnected)
                {
                    int count = fileStream.Read(buffer, 0, BUFFER_SIZE);
                    // Copies 4096-byte chunks, flushing each one, and stops early once the client
                    // disconnects.
                    while (httpResponse.IsClientConnected && count > 0)
                    {
                        httpResponse.OutputStream.Write(buffer, 0, count);
                        httpResponse.Flush();

                        count = fileStream.Read(buffer, 0, BUFFER_SIZE);
                    }
                }
            }
            finally
            {
                if (this.fileStream != null)
                {
                    this.fileStream.Close();
                    this.fileStream.Dispose();
                }

                System.Web.HttpContext.Current.Server.ScriptTimeout = timeout;
            }
        }

        /// <summary>
        /// Closes the stream when the object is collected, including streams never passed through
        /// Execute; Close and Dispose may be called more than once on standard Stream types.
        /// </summary>
        ~DownloadFileResult()
        {
            if (this.fileStream != null)
            {
                this.fileStream.Close();
                this.fileStream.Dispose();
            }
        }
    }
}
