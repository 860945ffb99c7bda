using System;
using System.IO;
using System.IO.Compression;
using System.Web;
using System.Web.UI;

namespace GALTARIA
{
    /// <summary>
    /// Compresses responses with deflate or gzip
    /// </summary>
    public class GaltariaModule: IHttpModule
    {

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="HttpApplication"/> instance is reclaimed by garbage collection.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Initializes a module and prepares it to handle requests.
        /// </summary>
        /// <param name="context">An <see cref="T:System.Web.HttpApplication"/> that provides access to the methods, properties, and events common to all application objects within an ASP.NET application</param>
        public void Init(HttpApplication context)
        {
            // Hooked before the handler runs, so the filter is in place before any response bytes
            // are written.
            context.PreRequestHandlerExecute += OnPreRequestHandlerExecute;
        }

        /// <summary>
        /// Called when [pre request handler execute].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        public void OnPreRequestHandlerExecute(object sender, EventArgs e)
        {
            HttpApplication app = sender as HttpApplication;

            string acceptEncoding = app.Request.Headers["Accept-Encoding"];
            Stream prevUncompressedStream = app.Response.Filter;

            // Returns when no handler is set, since null matches neither type.
            if (!(app.Context.CurrentHandler is Page || app.Context.CurrentHandler is IHttpHandler))
                return;


            // Report viewer resources and URLs containing /report/ are always left uncompressed.
            if (app.Request.RawUrl.Contains("Reserved.ReportViewerWebControl.axd"))
                return;

            if (app.Request.RawUrl.Contains("/report/"))
                return;

            // A missing or empty Accept-Encoding header means the client gets the plain response.
            if (acceptEncoding == null || acceptEncoding.Length == 0)
                return;

            // Lowercasing makes the match case-insensitive, so "GZip" still selects gzip.
            acceptEncoding = acceptEncoding.ToLower();

            // Deflate wins when both are offered, and a bare "*" also selects it. Matching is by
            // substring, so "gzip, deflate" picks deflate.
            if (acceptEncoding.Contains("deflate") || acceptEncoding == "*")
            {
                // deflate
                app.Response.Filter = new DeflateStream(prevUncompressedStream,
                    CompressionMode.Compress);
                // The header must name the same encoding as the filter, or the client cannot
                // decode the body.
                app.Response.AppendHeader("Content-Encoding", "deflate");
            }
            else if (acceptEncoding.Contains("gzip"))
            {
                // gzip
                app.Response.Filter = new GZipStream(prevUncompressedStream,
                    CompressionMode.Compress);
                app.Response.AppendHeader("Content-Encoding", "gzip");
            }
        }
    }
}
