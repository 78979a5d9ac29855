/*
 * Runs a Fleck WebSocket listener built from Options and passes each new socket to the
 * OnConnection delegate. CreateServerPath turns the options into a location URL. Start opens the
 * listener once and then calls OnListening. Dispose or Stop shuts it down, and a stopped instance
 * cannot be restarted, so a new one must be created.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using Fleck;

namespace libicarws.WebSocket
{
    public class Server : IDisposable
    {
        private bool _disposed;

        protected WebSocketServer _objWebSocketServer;
        protected Options _objOptions;

        public Action OnListening;
        public Action<IWebSocketConnection> OnConnection;

        public Server(Options options)
        {
            // Options are required because CreateServerPath reads them when Start runs.
            if (options == null)
            {
                throw new ArgumentNullException("options is not allowed null");
            }
            _objOptions = options;
            _objWebSocketServer = null;
        }
        ~Server()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool disposing)
        {
            if (_disposed == true) { return; }
            // Release managed resources.
            if (disposing == true)
            {
                if (_objWebSocketServer != null)
                {
                    _objWebSocketServer.Dispose();
                    _objWebSocketServer = null;
                }
            }

            _disposed = true;
        }
        protected string CreateServerPath()
        {
            string strRet = "";
            // Protocol
            if (_objOptions.isSecure == true)
            {
                strRet += "wss://";
            }
            else
            {
                strRet += "ws://";
            }
            // Host
            if (_objOptions.host == "")
            {
                strRet += "0.0.0.0";
            }
            else
            {
                strRet += _objOptions.host;
            }
            // Port
            strRet += ":" + _objOptions.port.ToString();
            // Path
            if (_objOptions.path == "")
            {
                strRet += "/";
            }
            else
            {
                strRet += _objOptions.path;
            }
            return strRet;
        }


        public void Start()
        {
            if (_disposed == true)
            {
                throw new ObjectDisposedException("object disposed.");
            }
            // A second Start on the same instance throws. After Dispose, the disposed check throws
            // first.
            if (_objWebSocketServer != null)
            {
                throw new InvalidOperationException("WebSocketServer Already start, restart requires re-create instance.");
            }
            _objWebSocketServer = new WebSocketServer(CreateServerPath(), true);
            _objWebSocketServer.Start((IWebSocketConnection socket) =>
            {
                // OnConnection is read each time a socket connects, so it can still be set after
                // Start. With no handler set, nothing is attached to new sockets.
                if (OnConnection != null)
                {
                    OnConnection(socket);
                }
            });
            // OnListening runs synchronously once Fleck's Start has returned.
            if (OnListening != null)
            {
                OnListening();
            }
        }
        public void Stop()
        {
            Dispose();
        }
    }
}
