using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iCarTablet.Tests
{
    /// <summary>
    /// The page's side of the board server: a WebSocket client that sends JSON-RPC frames.
    /// </summary>
    public sealed class RpcClient : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        /// <summary>
        /// Holds a read that outlasted a Receive timeout. The next Receive waits on that read
        /// instead of starting a second one, since a ClientWebSocket allows only one receive at a
        /// time.
        /// </summary>
        private Task<string> _next;
        private int _id;

        public RpcClient(int port)
        {
            // The connect is awaited for up to 10 s. A failed connect throws AggregateException.
            _socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(10000);
        }

        public void Send(string text)
        {
            // Each text is sent as one complete frame, with endOfMessage set to true.
            _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>
        /// The next frame, or null when none comes in time or the server closed the socket.
        /// </summary>
        public JObject Receive(int timeoutMs = 30000)
        {
            _next = _next ?? ReadFrame();
            if (!_next.Wait(timeoutMs))
            {
                return null;
            }
            var text = _next.Result;
            _next = null;
            return text == null ? null : JObject.Parse(text);
        }

        public JObject Call(string method, object param = null)
        {
            // The ids start at 1. The reply is not matched to the id: Call returns the next frame,
            // whatever it is.
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method };
            if (param != null)
            {
                request["params"] = JObject.FromObject(param);
            }
            Send(request.ToString());
            return Receive();
        }

        private async Task<string> ReadFrame()
        {
            // A message longer than 64 KiB arrives in several receives, which are joined in the
            // stream until EndOfMessage.
            var buffer = new byte[65536];
            var message = new MemoryStream();
            while (true)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        }

        public void Dispose()
        {
            _socket.Dispose();
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // The condition is checked up to 200 times, 50 ms apart, or about 10 s in all. The
            // final assertion fails the test if it never held.
            for (var i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }
}
