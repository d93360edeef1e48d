/*
 * Minimal HTTP server for tests, bound to a free loopback port and serving byte arrays from Files
 * on one background thread. Serve handles one request at a time until the listener closes, which
 * makes GetContext throw and ends the thread. Each request is logged with its Range header, if
 * any, under a lock on Requests. Only open-ended "bytes=N-" ranges are understood.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EclipseLauncher.Tests
{
    // Serves the test's manifest and files on 127.0.0.1, with HTTP Range (206, or 416 from the end on), and logs
    // each request.
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys are absolute URL paths such as /manifest.json.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;

        public TestServer()
        {
            // Binds port 0 to learn a free port, then releases it so HttpListener can use it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener; returning ends the
                    // thread.
                    return;
                }
                string path = context.Request.Url.AbsolutePath;
                string range = context.Request.Headers["Range"];
                lock (Requests)
                {
                    // Entries look like "/files/Game/Maps/world.dat bytes=1000-", the form
                    // UpdateTests searches for.
                    Requests.Add(path + (range == null ? "" : " " + range));
                }
                byte[] body;
                if (!Files.TryGetValue(path, out body))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                // "bytes=1000-" becomes 1000; with no Range header the whole body is sent from 0.
                int start = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                // A start at or past the end gets 416, for example a resume from the full length
                // of a file that is already complete.
                if (range != null && start >= body.Length)
                {
                    context.Response.StatusCode = 416;
                    context.Response.Close();
                    continue;
                }
                if (range != null)
                {
                    context.Response.StatusCode = 206;
                    // For a 5000-byte body and start 1000 this sends "bytes 1000-4999/5000" with
                    // 4000 body bytes.
                    context.Response.AddHeader("Content-Range", "bytes " + start + "-" + (body.Length - 1) + "/" + body.Length);
                }
                context.Response.ContentLength64 = body.Length - start;
                context.Response.OutputStream.Write(body, start, body.Length - start);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
