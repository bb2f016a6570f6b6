/*
 * Test helper: the backend's three routes on an HttpListener at a free loopback port. It answers the
 * queue per poll, serves the PDFs it holds (404 otherwise), and records downloads and status calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PrintAgentService.Tests
{
    sealed class FakeBackend : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string Url;
        /// <summary>
        /// Gets the 1-based number of the current queue poll, since Polls is incremented before the
        /// call, and returns the HTTP status and body to answer with. The default answers every
        /// poll with an empty queue.
        /// </summary>
        public Func<int, (int Code, string Body)> Queue = _ => (200, "{\"printq\":[]}");
        public readonly Dictionary<string, byte[]> Pdfs = new();
        public readonly List<string> Downloaded = new();
        public readonly List<(string? Id, string? Status)> Statuses = new();
        /// <summary>
        /// Counts requests for the queue route and is changed only under the lock on this instance.
        /// </summary>
        public int Polls;

        public FakeBackend()
        {
            // Binding to port 0 lets the OS choose a free loopback port. The probe is stopped at
            // once so the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The serve loop runs in the background, and its task is not kept.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                // After Dispose closes the listener, this call throws and the loop ends.
                var context = await _listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                byte[] body = Array.Empty<byte>();
                lock (this)
                {
                    if (path == "/getprintqueue.mp")
                    {
                        var (code, text) = Queue(++Polls);
                        context.Response.StatusCode = code;
                        body = Encoding.UTF8.GetBytes(text);
                    }
                    else if (path == "/setPrintStatus.mp")
                        Statuses.Add((context.Request.QueryString["id"], context.Request.QueryString["status"]));
                    else if (path.StartsWith("/webfiles/"))
                    {
                        // Strips the prefix and the last four characters, so /webfiles/7.pdf gives
                        // 7.
                        var id = path["/webfiles/".Length..^".pdf".Length];
                        // Every request is recorded before the lookup, including those that get a
                        // 404.
                        Downloaded.Add(id);
                        if (Pdfs.TryGetValue(id, out var pdf)) body = pdf;
                        else context.Response.StatusCode = 404;
                    }
                }
                // Unknown paths also reach this point and get 200 with an empty body.
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
