/*
 * Connects a Fleck socket to the JSON-RPC Connection: each incoming text frame goes to
 * ProcessPayload, and the socket's close is reported to the parent Base.
 */
using System;

using Fleck;
using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

namespace libicarws.JsonRpcWs
{
    public class WebSocketConnection : Connection
    {
        readonly IWebSocketConnection socket;

        public WebSocketConnection(IWebSocketConnection socket, Base parent)
            : base(parent)
        {
            parent.LogOutput("new Connection to " + (parent.IsServer ? "server" : "client"));

            // Every connection gets a random GUID as its id.
            id = System.Guid.NewGuid().ToString();

            this.socket = socket;
            this.socket.OnMessage = new Action<string>(OnMessage);
            this.socket.OnClose = new Action(OnClose);
        }

        #region implemented abstract members of Connection

        public override void Close()
        {
            parent.LogOutput("close");
            socket.Close();
        }

        public override void Send(string data)
        {
            // When the socket is unavailable, the message is dropped without an error.
            if (!socket.IsAvailable)
                return;
            // Waits until the send task finishes, so Send returns only after the frame has been
            // handed off.
            socket.Send(data).Wait();
        }

        #endregion

        #region socket event callbacks

        public void OnMessage(string data)
        {
            parent.LogOutput("message " + data);

            ProcessPayload(data);
        }

        public void OnClose()
        {
            // The handler is cleared before the parent is notified.
            socket.OnClose = null;
            parent.LogOutput("close");
            
            parent.OnDisconnected(this);
        }

        #endregion
    }
}
