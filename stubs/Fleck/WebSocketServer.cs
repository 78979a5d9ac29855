// Stand-in for the Fleck WebSocket server package, which the registry does not serve: a small
// working server over the framework's own System.Net.HttpListener, holding only the members that
// libicarws calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action<string> OnMessage { get; set; }
        Action OnClose { get; set; }
        bool IsAvailable { get; }
        Task Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        // The open sockets, and the lock that keeps new ones out while the listener closes.
        private readonly List<System.Net.WebSockets.WebSocket> _sockets = new List<System.Net.WebSockets.WebSocket>();
        private readonly object _lock = new object();
        private bool _disposed;

        // ws://host:port/path listens on http://host:port/; the prefix must end in '/'.
        public WebSocketServer(string location, bool supportDualStack)
        {
            var uri = new Uri(location);
            _listener.Prefixes.Add("http://" + uri.Host + ":" + uri.Port + "/");
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _listener.Start();
            Task.Run(() => AcceptLoop(config));
        }

        private async Task AcceptLoop(Action<IWebSocketConnection> config)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                var unused = Task.Run(() => Serve(context, config));
            }
        }

        // Each connection runs apart, so a failure ends at most that connection.
        private async Task Serve(HttpListenerContext context, Action<IWebSocketConnection> config)
        {
            try
            {
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    return;
                }
                var webSocketContext = await context.AcceptWebSocketAsync(null);
                var socket = webSocketContext.WebSocket;
                lock (_lock)
                {
                    if (_disposed)
                    {
                        socket.Abort();
                        return;
                    }
                    _sockets.Add(socket);
                }
                var connection = new WebSocketConnection(socket);
                config(connection);
                await connection.ReceiveLoop();
                lock (_lock)
                {
                    _sockets.Remove(socket);
                }
            }
            catch (Exception)
            {
            }
        }

        // The listener's Close() also ends the HTTP response of every upgraded connection, which
        // throws when that socket's stream is disposed while it writes. So every open socket is
        // aborted (its stream disposed) first, and none is added until the listener is closed.
        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                foreach (var socket in _sockets.ToArray())
                {
                    socket.Abort();
                }
                _listener.Close();
            }
        }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly System.Net.WebSockets.WebSocket _socket;
        // Sends and the closing handshake never overlap on one socket.
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public Action<string> OnMessage { get; set; }
        public Action OnClose { get; set; }

        public bool IsAvailable
        {
            get { return _socket.State == WebSocketState.Open; }
        }

        public WebSocketConnection(System.Net.WebSockets.WebSocket socket)
        {
            _socket = socket;
        }

        public async Task Send(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            await _sendLock.WaitAsync();
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        // Starts the closing handshake on another thread; OnClose follows from the receive loop.
        public void Close()
        {
            Task.Run(() => CloseOutput());
        }

        private async Task CloseOutput()
        {
            await _sendLock.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
            }
            catch (Exception)
            {
                _socket.Abort();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        // Runs until the peer closes or the socket fails, then calls OnClose once.
        public async Task ReceiveLoop()
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await CloseOutput();
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    // A handler that throws loses its message, not the connection.
                    try
                    {
                        OnMessage?.Invoke(text);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            _socket.Abort();
            OnClose?.Invoke();
        }
    }
}
