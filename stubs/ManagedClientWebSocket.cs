// Stand-in for the package System.Net.WebSockets.Client.Managed (not served here): the client
// WebSocket that Windows 7 uses. It does the HTTP upgrade handshake over a TcpClient stream and
// hands the framing to WebSocketProtocol.CreateFromStream of the package
// System.Net.WebSockets.WebSocketProtocol.
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.WebSockets.Managed
{
    public sealed class ClientWebSocket : WebSocket
    {
        private TcpClient client;
        private WebSocket socket;

        public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            client = new TcpClient();
            // In this stub the cancellation token does not reach the TCP connect, and the stream
            // is never wrapped in TLS, so wss addresses fail. The package's managed client honours
            // the token there and connects wss over SslStream.
            await client.ConnectAsync(uri.Host, uri.Port);
            Stream stream = client.GetStream();

            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            byte[] request = Encoding.ASCII.GetBytes($"GET {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\n" +
                $"Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {key}\r\nSec-WebSocket-Version: 13\r\n\r\n");
            await stream.WriteAsync(request, 0, request.Length, cancellationToken);

            // The answer's header ends with an empty line; the frames that follow stay in the stream.
            var header = new StringBuilder();
            var one = new byte[1];
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one, 0, 1, cancellationToken) == 0)
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
                header.Append((char)one[0]);
            }

            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            string answer = header.ToString();
            if (!answer.StartsWith("HTTP/1.1 101") || answer.IndexOf("Sec-WebSocket-Accept: " + accept, StringComparison.OrdinalIgnoreCase) < 0)
                throw new WebSocketException(WebSocketError.HeaderError);

            socket = WebSocketProtocol.CreateFromStream(stream, false, null, TimeSpan.FromSeconds(30));
        }

        public override WebSocketCloseStatus? CloseStatus => socket?.CloseStatus;
        public override string CloseStatusDescription => socket?.CloseStatusDescription;
        public override WebSocketState State => socket?.State ?? WebSocketState.None;
        public override string SubProtocol => socket?.SubProtocol;

        public override void Abort() => socket?.Abort();

        public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            => socket.CloseAsync(closeStatus, statusDescription, cancellationToken);

        public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            => socket.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
            => socket.ReceiveAsync(buffer, cancellationToken);

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
            => socket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);

        public override void Dispose()
        {
            socket?.Dispose();
            client?.Close();
        }
    }
}

namespace System.Net.WebSockets
{
    public static class SystemClientWebSocket
    {
        /// <summary>
        /// Connects either kind of client: the framework's or the managed one.
        /// </summary>
        public static Task ConnectAsync(WebSocket clientWebSocket, Uri uri, CancellationToken cancellationToken)
        {
            if (clientWebSocket is ClientWebSocket system)
                return system.ConnectAsync(uri, cancellationToken);
            return ((Managed.ClientWebSocket)clientWebSocket).ConnectAsync(uri, cancellationToken);
        }
    }
}
