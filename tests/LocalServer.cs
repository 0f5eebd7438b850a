/*
 * HTTP server used by the other test classes. A background thread accepts requests in a loop and
 * hands each one to the thread pool. There Answer records method, path with query, headers and
 * body into Requests before the test's handler writes the reply. The loop ends when Dispose closes
 * the listener and GetContext throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EposWebComms.Tests
{
    /// <summary>
    /// What one request brought to the server.
    /// </summary>
    public class SeenRequest
    {
        public string Method;
        /// <summary>
        /// Holds the path with its query string, such as "/items/7".
        /// </summary>
        public string Path;
        public WebHeaderCollection Headers = new WebHeaderCollection();
        public string Body;
    }

    /// <summary>
    /// An HttpListener on 127.0.0.1 and a free port, answering each request through the given
    /// handler on its own thread and recording what it received. Dispose stops it.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener m_objListener = new HttpListener();
        public readonly List<SeenRequest> Requests = new List<SeenRequest>();
        public readonly string Url;

        public LocalServer(Action<HttpListenerContext> handler)
        {
            // FreePort binds port 0 on loopback, reads the port the system chose and releases it
            // for the listener.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            m_objListener.Prefixes.Add(Url);
            m_objListener.Start();
            new Thread(() =>
            {
                while (m_objListener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = m_objListener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(ctx, handler));
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext ctx, Action<HttpListenerContext> handler)
        {
            var objSeen = new SeenRequest { Method = ctx.Request.HttpMethod, Path = ctx.Request.Url.PathAndQuery };
            objSeen.Headers.Add(ctx.Request.Headers);
            // The body is read before the handler runs, so it is recorded even when the handler
            // never reads it.
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                objSeen.Body = reader.ReadToEnd();
            }
            // Locked because pool threads may add at the same time.
            lock (Requests)
            {
                Requests.Add(objSeen);
            }
            // A handler that throws still has its response closed, so the client is not left
            // waiting.
            try { handler(ctx); }
            catch (Exception) { }
            try { ctx.Response.Close(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes a reply with a status, an optional content type and a body.
        /// </summary>
        public static void Reply(HttpListenerContext ctx, int iStatus, string szContentType, byte[] arrBody)
        {
            ctx.Response.StatusCode = iStatus;
            // A null content type sends none, as the 415 test needs.
            if (szContentType != null)
            {
                ctx.Response.ContentType = szContentType;
            }
            // The length is set before writing so the reply is not chunked.
            ctx.Response.ContentLength64 = arrBody.Length;
            ctx.Response.OutputStream.Write(arrBody, 0, arrBody.Length);
        }

        public static void Reply(HttpListenerContext ctx, int iStatus, string szContentType, string szBody)
        {
            Reply(ctx, iStatus, szContentType, Encoding.UTF8.GetBytes(szBody));
        }

        public static int FreePort()
        {
            var objProbe = new TcpListener(IPAddress.Loopback, 0);
            objProbe.Start();
            int iPort = ((IPEndPoint)objProbe.LocalEndpoint).Port;
            objProbe.Stop();
            return iPort;
        }

        public void Dispose()
        {
            m_objListener.Close();
        }
    }
}
