/*
 * Bridges a JSON-RPC over WebSocket server to a Board, so remote clients can scan for boards,
 * connect to one by peripheral id and drive its pins. StartServer creates the RPC server and
 * exposes each handler by name before starting it. The handlers then share one _board field,
 * guarded by _lock, which OpenBoard sets and CloseBoard clears. Scan, disconnect, a switch to
 * another id in connect, any client disconnect and Dispose all close the current board. Pin
 * handlers reply with an error while no board is open, and otherwise echo the request params back
 * as their result.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using libicarws;
using libicarws.WebSocket;
using libicarws.JsonRpcWs;

namespace libicarws
{
    public class FirmataLink : IDisposable
    {
        /// <summary>
        /// Set once Dispose has run, so a later Dispose or the finalizer returns at once.
        /// </summary>
        private bool _disposed;

        // Server options
        public string ServerHost;
        public ushort ServerPort;
        public bool IsSecure;

        // Handling board
        private Board _board;

        // WebServer
        public libicarws.JsonRpcWs.Server _rpcServer;
        /// <summary>
        /// Guards _board; the RPC handlers, OpenBoard and CloseBoard all lock on it. C# locks are
        /// reentrant, so connect can call OpenBoard and CloseBoard while already holding it.
        /// </summary>
        public readonly object _lock = new object();

        // Constructor
        public FirmataLink()
        {
            // Defaults listen on loopback port 2020 over plain ws. Change these fields before
            // StartServer, since they are only read when the server starts.
            ServerHost = "127.0.0.1";
            ServerPort = 2020;
            IsSecure = false;
        }

        // Destructor
        ~FirmataLink()
        {
            // The finalizer only marks the object disposed; the server and board are released only
            // when Dispose() is called.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // Release managed resources
                if (_rpcServer != null)
                {
                    _rpcServer.Dispose();
                    _rpcServer = null;
                }
                CloseBoard();
            }
            _disposed = true;
        }

        public void StartServer()
        {
            _rpcServer = new libicarws.JsonRpcWs.Server();
            // Handlers are registered before Start so they are in place when the first client
            // connects.
            RegisterRPCMethods();
            // An empty path becomes "/" in the WebSocket server, and the listening callback does
            // nothing.
            _rpcServer.Start(new Options()
            {
                host = ServerHost,
                port = ServerPort,
                isSecure = IsSecure,
                path = ""
            },
            () =>
            {
            });
        }

        public bool OpenBoard(string peripheralId)
        {
            lock (_lock)
            {
                _board = new Board(peripheralId);
                // A board that fails to open is disposed and the field is reset to null, so
                // handlers keep replying that the board is disconnected.
                if (_board.Open() == false)
                {
                    _board.Dispose();
                    _board = null;
                    return false;
                }
            }
            return true;
        }

        public void CloseBoard()
        {
            lock (_lock)
            {
                if (_board != null)
                {
                    _board.Dispose();
                    _board = null;
                }
            }
        }

        private void RegisterRPCMethods()
        {
            _rpcServer.OnDisconnect = OnDisconnected;
            _rpcServer.Expose("scan", scan);
            _rpcServer.Expose("connect", connect);
            _rpcServer.Expose("disconnect", disconnect);
            _rpcServer.Expose("getBoardState", getBoardState);
            _rpcServer.Expose("digitalWrite", digitalWrite);
            _rpcServer.Expose("pwmWrite", pwmWrite);
            _rpcServer.Expose("pinMode", pinMode);
            _rpcServer.Expose("sendString", sendString);
        }

        private void OnDisconnected(Connection connection)
        {
            // Any client's disconnect closes the board, whichever client opened it.
            CloseBoard();
        }

        private async void scan(object sender, JObject param, Action<JObject, JObject> reply)
        {
            // Scanning starts by closing any open board. This handler does not take _lock itself,
            // and it replies only after the awaited scan completes.
            CloseBoard();
            Dictionary<string, Board.ScanResult> res = await Board.Scan();
            // No board found gives an empty object.
            reply(null, JToken.FromObject(res) as JObject);
        }

        private void connect(object sender, JObject param, Action<JObject, JObject> reply)
        {
            lock (_lock)
            {
                // A missing params object or a missing "peripheralId" both give invalidParams.
                if (param?["peripheralId"] == null)
                {
                    reply(Errors.GetError(Errors.ErrorType.invalidParams), null);
                    return;
                }

                string peripheralId = (string)param["peripheralId"];

                if (_board != null)
                {
                    // Connecting again to the id that is already open returns its properties
                    // without reopening it; a different id closes the current board first.
                    if (_board._boardProperty.peripheralId == peripheralId)
                    {
                        reply(null, _board.getBoardProperty());
                        return;
                    }
                    else
                    {   
                        CloseBoard();
                    }

                }

                if (OpenBoard(peripheralId) == true)
                {
                    reply(null, _board.getBoardProperty());
                }
                else
                {
                    // Open failed, so _board is already null again.
                    reply(Errors.GetError(Errors.ErrorType.internalError), null);
                }
            }
        }

        private void disconnect(object sender, JObject param, Action<JObject, JObject> reply)
        {
            CloseBoard();
            // Replies with the request params, or with an empty object when none were sent.
            reply(null, param ?? new JObject());
        }

        private void getBoardState(object sender, JObject param, Action<JObject, JObject> reply)
        {
            lock (_lock)
            {
                if (_board == null)
                {
                    reply(Errors.GetError(Errors.ErrorType.invalidRequest, new JObject(new JProperty("msg", "board disconnected"))), null);
                    return;
                }
                reply(null, _board.getBoardState());
            }
        }

        private void digitalWrite(object sender, JObject param, Action<JObject, JObject> reply)
        {
            lock (_lock)
            {
                if (_board == null)
                {
                    reply(Errors.GetError(Errors.ErrorType.invalidRequest, new JObject(new JProperty("msg", "board disconnected"))), null);
                    return;
                }
                // Expects integer "pin" and "value" fields.
                _board.digitalWrite((int)param["pin"], (int)param["value"]);
                reply(null, param);
            }
        }

        private void pwmWrite(object sender, JObject param, Action<JObject, JObject> reply)
        {
            lock (_lock)
            {

                if (_board == null)
                {
                    reply(Errors.GetError(Errors.ErrorType.invalidRequest, new JObject(new JProperty("msg", "board disconnected"))), null);
                    return;
                }
                _board.pwmWrite((int)param["pin"], (int)param["value"]);
                reply(null, param);
            }
        }

        private void pinMode(object sender, JObject param, Action<JObject, JObject> reply)
        {
            lock (_lock)
            {

                if (_board == null)
                {
                    reply(Errors.GetError(Errors.ErrorType.invalidRequest, new JObject(new JProperty("msg", "board disconnected"))), null);
                    return;
                }
                // Expects integer "pin" and "mode" fields.
                _board.pinMode((int)param["pin"], (int)param["mode"]);
                reply(null, param);
            }
        }

        private void sendString(object sender,JObject param,Action<JObject, JObject> reply)
        {
            lock (_lock)
            {
                if (_board == null)
                {
                    reply(Errors.GetError(Errors.ErrorType.invalidRequest, new JObject(new JProperty("msg", "board disconnected"))), null);
                    return;
                }
                // Expects a "str" field.
                _board.sendString((string)param["str"]);
                reply(null, param);
            }
        }
    }
}
