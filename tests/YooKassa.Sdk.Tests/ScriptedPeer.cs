/*
 * Runs an HttpListener on a loopback port and answers each request from a queue of scripted
 * answers, so tests can play the payment API. Answer queues responses in the order they will be
 * used and returns the peer for chaining; Received lists each request's path, parsed JSON body and
 * X-API-Key header in arrival order. Serve handles one request at a time on a background task
 * until Dispose closes the listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace YooKassa.Sdk.Tests
{
    /// <summary>
    /// Plays the payment API on 127.0.0.1: answers each request with the next scripted answer (501 when none is left)
    /// and records what it received.
    /// </summary>
    internal sealed class ScriptedPeer : IDisposable
    {
        /// <summary>
        /// Shared with the tests: the key the config and client tests send, and status bodies for
        /// in-process and paid answers.
        /// </summary>
        public const string ApiKey = "test-key";
        public const string InProcess = "{\"status\":0,\"poll_interval_seconds\":1}";
        public const string Paid = "{\"status\":1,\"poll_interval_seconds\":null,\"amount\":\"10.00\"}";
        private readonly HttpListener _listener = new();
        private readonly ConcurrentQueue<(int Status, string Body)> _answers = new();
        private readonly ConcurrentQueue<(string Path, JObject Body, string ApiKey)> _received = new();

        public ScriptedPeer()
        {
            // Takes a port that was free a moment earlier and binds the listener to it.
            Url = Unreachable();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        public (string Path, JObject Body, string ApiKey)[] Received => _received.ToArray();

        /// <summary>A URL on a free port where nothing answers.</summary>
        public static string Unreachable()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // Stopping the probe frees the port, so nothing listens on the returned URL unless a
            // listener later binds it.
            probe.Stop();
            return $"http://127.0.0.1:{port}";
        }

        public ScriptedPeer Answer(int status, string body = null, int times = 1)
        {
            // times adds the same answer repeatedly, so one call can script several retries or
            // polls.
            foreach (var _ in Enumerable.Range(0, times)) _answers.Enqueue((status, body));
            return this;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and returning ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                using (var reader = new StreamReader(context.Request.InputStream))
                    _received.Enqueue((context.Request.Url.AbsolutePath, JObject.Parse(reader.ReadToEnd()), context.Request.Headers["X-API-Key"]));
                // Unscripted requests get 501 with no body.
                var (status, body) = _answers.TryDequeue(out var answer) ? answer : (501, null);
                context.Response.StatusCode = status;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }

                // Close sends the response; a null body leaves only the status code.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
