/*
 * Runs the HTTP side of the session framework. A background thread accepts connections and hands
 * each one to the thread pool, where Handle routes it by method and path. A POST runs one round
 * trip under the session's lock: it finds or creates the session, fires the event named in the
 * request on the element it names, and collects the page's pending changes into a Response,
 * together with queued alerts, a URL to open and the refresh time. Sessions come from a
 * SessionManager capped at the given count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using LanteVio.AjaxServer.Ajax;
using LanteVio.AjaxServer.Html;

namespace LanteVio.AjaxServer
{
    /// <summary>
    /// Serves the sessions over HttpListener on one prefix (e.g. "http://127.0.0.1:8080/"): GET answers
    /// the bootstrap page with the browser script (ajax.js), POST takes Request XML and answers
    /// Response XML, GET download?id=&amp;file= streams a file the session registered.
    /// </summary>
    public class WebServer
    {
        private HttpListener _Listener = new HttpListener();
        private ISessionHandler _Handler;
        private SessionManager _Sessions;
        /// <summary>
        /// The bootstrap HTML with the script embedded, encoded once and written unchanged to every
        /// GET that isn't a download.
        /// </summary>
        private byte[] _Page;

        public WebServer(string prefix, ISessionHandler handler, int maxSessions)
        {
            _Listener.Prefixes.Add(prefix);
            _Handler = handler;
            _Sessions = new SessionManager(maxSessions);
            // The script comes from the assembly's embedded resource; if the resource is missing,
            // the stream is null and the StreamReader constructor throws.
            using (StreamReader reader = new StreamReader(typeof(WebServer).Assembly.GetManifestResourceStream("LanteVio.AjaxServer.ajax.js")))
                _Page = Encoding.UTF8.GetBytes("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>LanteVio</title></head>"
                    + "<body><div id=\"root\"></div><script>\n" + reader.ReadToEnd() + "</script></body></html>\n");
        }

        public void Start()
        {
            _Listener.Start();
            // Background, so the accept thread doesn't keep the process alive.
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            // Unblocks GetContext in Run with an exception, ending the accept loop.
            _Listener.Close();
        }

        private void Run()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _Listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed by Stop
                }
                // Each request runs on a pool thread, so requests, even for one session, can
                // overlap; Answer serializes them per session with lock.
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        /// <summary>
        /// A request that fails drops its connection.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            try
            {
                // Any GET whose path ends in /download streams a file. Every other non-POST
                // request gets the bootstrap page, whatever its path.
                if (context.Request.HttpMethod == "POST")
                    Answer(context);
                else if (context.Request.Url.AbsolutePath.EndsWith("/download"))
                    Download(context);
                else
                    Write(context.Response, "text/html; charset=utf-8", _Page);
                // Download may return after setting 404 without writing; Close still sends that
                // status.
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] data)
        {
            response.ContentType = contentType;
            // The length is set before the first write, since the headers go out with it.
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// An unknown or expired session gets a new one, whose page comes from the handler; the
        /// answer clears the browser whenever the page is new, changed or ShouldReset is set.
        /// </summary>
        private void Answer(HttpListenerContext context)
        {
            MemoryStream body = new MemoryStream();
            // The whole body is buffered, both to decode it as UTF-8 and to add its size to
            // BytesRecieved.
            context.Request.InputStream.CopyTo(body);
            Request request = Request.FromXmlString(Encoding.UTF8.GetString(body.ToArray()));
            // An empty SessionData, as on a first visit, goes straight to a new session.
            Session session = string.IsNullOrEmpty(request.SessionData) ? null : _Sessions.Find(request.SessionData);
            // A new session starts with clear true, so its first answer wipes the browser and
            // sends every element whole.
            bool clear = session == null;
            if (session == null)
            {
                session = _Sessions.CreateSession();
                // The handler supplies the first page, and InitPage builds it before any event is
                // handled.
                session.CurrentPage = _Handler.OnNewSession(session);
                session.CurrentPage.InitPage();
            }
            lock (session)
            {
                Page page = session.CurrentPage;
                // On a new session the request's event is skipped, since its ID refers to a page
                // this session never built.
                if (!clear && !string.IsNullOrEmpty(request.ID))
                {
                    // An ID that no longer exists in the tree is ignored.
                    Element element = page.Find(request.ID);
                    if (element != null)
                        element.Fire(request.EventType, request.Value);
                }
                // A handler may replace CurrentPage during Fire; comparing with the page captured
                // before spots this, so the new page is initialized and sent from scratch.
                if (session.CurrentPage != page)
                {
                    session.CurrentPage.InitPage();
                    clear = true;
                }
                // ShouldReset is consumed here, so one request set it off once.
                clear |= session.ShouldReset;
                session.ShouldReset = false;
                if (clear)
                    session.CurrentPage.UpdateAllElements();

                Response response = new Response() { SetElement = new List<SetElement>(), SetAttribute = new List<SetAttribute>(), SetText = new List<SetText>() };
                // Collect marks all it writes as sent, so the next answer carries only later
                // changes.
                session.CurrentPage.Collect(response);
                response.ClearAll = clear;
                response.SessionData = session.ID;
                response.OpenUrl = session.OpenUrl;
                response.RefreshTime = session.RefreshTime;
                // Alerts are joined one per line; with none the field is null, not an empty
                // string.
                string alerts = string.Join("\n", session.Alerts);
                response.Alert = alerts.Length > 0 ? alerts : null;
                // OpenUrl and the alerts are cleared once read, so each is delivered once.
                session.OpenUrl = null;
                session.ResetAlerts();

                byte[] data = Encoding.UTF8.GetBytes(response.ToXmlString());
                session.RemoteEndPoint = context.Request.RemoteEndPoint;
                session.CallCount++;
                session.BytesRecieved += body.Length;
                session.BytesSent += data.Length;
                Write(context.Response, "text/xml; charset=utf-8", data);
            }
        }

        private void Download(HttpListenerContext context)
        {
            // An unknown session or file name answers 404 with an empty body.
            Session session = _Sessions.Find(context.Request.QueryString["id"]);
            Session.GetFile getFile = session == null ? null : session.GetFileInfo(context.Request.QueryString["file"] ?? "");
            if (getFile == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            // The file is produced only when requested, and its stream is disposed after copying,
            // even if the copy throws.
            Session.FileDownloadInfo info = getFile();
            context.Response.ContentType = info.ContentType;
            // Attachement chooses between a download (attachment) and display in the browser
            // (inline).
            context.Response.AddHeader("Content-Disposition", (info.Attachement ? "attachment" : "inline") + "; filename=\"" + info.FileName + "\"");
            // Copies in 64 KiB chunks without a content length, counting each chunk in BytesSent.
            byte[] buffer = new byte[65536];
            int count;
            using (info.Stream)
                while ((count = info.Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    context.Response.OutputStream.Write(buffer, 0, count);
                    session.BytesSent += count;
                }
        }
    }
}
