using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    /// <summary>
    /// An HTTP server on loopback answering fixed routes by path and keeping what it was sent.
    /// </summary>
    public class FakeServer : IDisposable
    {
        /// <summary>
        /// One recorded request; Crm holds the value of the "crm" header, or null when the request
        /// had none.
        /// </summary>
        public class Received
        {
            public string Method, Path, Query, Crm, Body;
        }

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by absolute path only, so the query string never affects which answer is chosen;
        /// each entry holds a status code and the raw body bytes.
        /// </summary>
        private readonly Dictionary<string, Tuple<int, byte[]>> routes = new Dictionary<string, Tuple<int, byte[]>>();
        public readonly ConcurrentQueue<Received> Requests = new ConcurrentQueue<Received>();
        public string Url { get; }

        public FakeServer(int port = 0)
        {
            // HttpListener needs a concrete port, so a free one is found by binding a TcpListener
            // to port 0 and reading back the port the system assigned.
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // Serve loops on a background task until the listener is closed.
            Task.Run(Serve);
        }

        public FakeServer Route(string path, int status, string body) => Route(path, status, Encoding.UTF8.GetBytes(body));

        public FakeServer Route(string path, int status, byte[] body)
        {
            // Assigning replaces any earlier answer for the path, so a test can change the reply
            // between calls on the same server.
            routes[path] = Tuple.Create(status, body);
            return this;
        }

        /// <summary>
        /// Points the installer's remote hosts at this server.
        /// </summary>
        public FakeServer AsRemote()
        {
            Environment.SetEnvironmentVariable("INSTALLER_SERVER_URL", Url);
            return this;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that exception is
                // what ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                var request = context.Request;
                string body;
                // The whole body is read and recorded before any answer is sent, so a request
                // appears in Requests even when its path is unrouted.
                using (var reader = new StreamReader(request.InputStream)) body = reader.ReadToEnd();
                Requests.Enqueue(new Received { Method = request.HttpMethod, Path = request.Url.AbsolutePath, Query = request.Url.Query, Crm = request.Headers["crm"], Body = body });

                // Paths without a route get 404 with an empty body.
                var answer = routes.TryGetValue(request.Url.AbsolutePath, out var route) ? route : Tuple.Create(404, new byte[0]);
                context.Response.StatusCode = answer.Item1;
                // The length is set before the body is written because HttpListener fixes the
                // response headers on the first write.
                context.Response.ContentLength64 = answer.Item2.Length;
                context.Response.OutputStream.Write(answer.Item2, 0, answer.Item2.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
            // The variable is cleared even if AsRemote was never called, so later tests fall back
            // to the installer's default hosts.
            Environment.SetEnvironmentVariable("INSTALLER_SERVER_URL", null);
        }
    }

    /// <summary>
    /// The Mellevia Backup WebSocket on 127.0.0.1:9257: accepts one client, sends the messages,
    /// then waits for the client to close.
    /// </summary>
    public class FakeSocketServer : IDisposable
    {
        /// <summary>
        /// The port is fixed, so only one instance can listen at a time; tests that use it must not
        /// overlap.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 9257);

        public FakeSocketServer(params string[] messages)
        {
            listener.Start();
            Task.Run(() => Serve(messages));
        }

        private async Task Serve(string[] messages)
        {
            using (var client = await listener.AcceptTcpClientAsync())
            {
                var stream = client.GetStream();
                var header = new StringBuilder();
                var one = new byte[1];
                // Reading one byte at a time stops exactly at the blank line ending the headers,
                // so no bytes of the first WebSocket frame are consumed here.
                while (!header.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1)
                    header.Append((char)one[0]);

                string key = Regex.Match(header.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
                string accept;
                using (var sha1 = SHA1.Create())
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var upgrade = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
                await stream.WriteAsync(upgrade, 0, upgrade.Length);

                // Passing true makes the socket act as the server, sending unmasked frames and
                // expecting masked ones from the client.
                using (var ws = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)))
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    try
                    {
                        foreach (var message in messages)
                            await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, timeout.Token);
                        // Waits for one client message, usually its close frame, before replying
                        // with a close of its own; any failure, including a timeout, is swallowed.
                        await ws.ReceiveAsync(new ArraySegment<byte>(new byte[1024]), timeout.Token);
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
                    }
                    catch { }
                }
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes a pending accept throw inside the background task, where
            // it is not observed.
            listener.Stop();
        }
    }
}
