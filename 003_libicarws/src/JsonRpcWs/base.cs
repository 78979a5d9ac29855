/*
 * Keeps the JSON-RPC-over-WebSocket state shared by a peer: named request handlers, and live
 * connections keyed by connection id. OnConnected wraps each Fleck socket in a WebSocketConnection
 * and records it, and OnDisconnected drops it again. The connection table is read and changed only
 * under _lock, but the handler table is not, so handlers are registered with Expose and looked up
 * with HasHandler or GetHandler.
 */
using System;
using Fleck;
using System.Collections.Generic;
using libicarws.WebSocket;

namespace libicarws.JsonRpcWs
{
    // Client class
    public class Client : Base
    {
        /// <summary>
        /// A client peer; OnConnected uses this flag only to word its log line.
        /// </summary>
        public override bool IsServer
        {
            get { return false; }
        }
    }

    // Base class
    public abstract class Base
    {
        public abstract bool IsServer { get; }
        /// <summary>
        /// Called from OnDisconnected while the connection is still in the table, so the callback
        /// can still find it with GetConnection.
        /// </summary>
        public Action<Connection> OnDisconnect;
        public Dictionary<string, RequestHandler> requestHandlers;
        public Dictionary<string, Connection> connections;
        /// <summary>
        /// Guards connections only; requestHandlers is read and written without it.
        /// </summary>
        public readonly object _lock = new object();
        /// <summary>
        /// Optional log sink; LogOutput does nothing while it is null.
        /// </summary>
        public LogOutputHandler _LogOutput;

        public Base()
        { 
            requestHandlers = new Dictionary<string, RequestHandler>();
            connections = new Dictionary<string, Connection>();
       }
        
        public void LogOutput(string str)
        {
            if (_LogOutput != null)
            {
                _LogOutput(str);
            }
        }

        /// <summary>
        /// Registers a handler under a method name, which must be unique: a second registration
        /// with the same name throws instead of replacing the first.
        /// </summary>
        public void Expose(string method, RequestHandler handler)
        {
            LogOutput("registering handler for " + method);
            if (requestHandlers.ContainsKey(method))
                throw new Exception("cannot expose handler, already exists " + method);

            requestHandlers.Add(method, handler);
        }

        /// <summary>
        /// Dictionary.Add throws if a connection with the same id is already recorded.
        /// </summary>
        public void OnConnected(IWebSocketConnection socket)
        {
            LogOutput((IsServer ? "server" : "client") + " connected");
            var connection = new WebSocketConnection(socket, this);
            lock (_lock)
            {
                connections.Add(connection.id, connection);
            }
        }

        /// <summary>
        /// Runs the callback before the entry is removed, so the callback can still reach the
        /// connection through the table.
        /// </summary>
        public void OnDisconnected(Connection connection)
        {
            LogOutput("disconnected");
            if (OnDisconnect != null)
                OnDisconnect(connection);

            lock (_lock)
            {
                connections.Remove(connection.id);
            }
        }

        public bool HasHandler(string method)
        {
            return requestHandlers.ContainsKey(method);
        }

        /// <summary>
        /// Returns null rather than throwing when no handler is registered for the name.
        /// </summary>
        public RequestHandler GetHandler(string method)
        {
            if (requestHandlers.ContainsKey(method))
                return requestHandlers[method];

            return null;
        }

        public Connection GetConnection(string id)
        {
            lock (_lock)
            {
                if (connections.ContainsKey(id))
                {
                    return connections[id];
                }
            }

            return null;
        }

        /// <summary>
        /// Calls Close on each recorded connection while holding _lock, so no connection can be
        /// added or removed while it runs.
        /// </summary>
        public void CloseAll()
        {
            LogOutput("closeAll");
            lock (_lock)
            {
                foreach (var key in connections.Keys)
                {
                    connections[key].Close();
                }
            }
        }
    }
}
