/*
 * Wraps the WebSocket server as a JSON-RPC endpoint. Start creates the WebSocket server and hands
 * each new socket to OnConnected, and Send routes a method call to the connection with a given id.
 * Dispose, which Stop also calls, stops listening before it closes and clears the tracked
 * connections. After that, Start and Send throw ObjectDisposedException, so a stopped server
 * cannot be started again.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using libicarws.WebSocket;

namespace libicarws.JsonRpcWs
{
	public class Server : Base, IDisposable
	{
		private bool _disposed;

		// WebSocket
		public libicarws.WebSocket.Server _server;
		public override bool IsServer
		{
			get
			{
				return true;
			}
		}

		public Server()
		{
			_server = null;
			LogOutput("new Server");
		}

		// Destructor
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
			if (_disposed == true)
			{
				return;
			}
			if (disposing == true)
			{
				// Release managed resources
				LogOutput("Server stop");
				if (_server != null)
				{
					_server.Dispose();
					_server = null;
				}
				CloseAll();
				// The connection list is cleared under _lock, after CloseAll has run.
				lock (_lock)
				{
					connections.Clear();
				}
			}
			_disposed = true;
		}

        public void Start(Options options, Action listeningCallback)
        {
            if (_disposed == true)
            {
                throw new ObjectDisposedException("object already disposed.");
            }
            LogOutput("Server start");
            _server = new libicarws.WebSocket.Server(options);
            _server.OnListening = listeningCallback;
            _server.OnConnection = OnConnected;
            _server.Start();
        }

		// 接続を断つ
		public void Stop()
		{
			Dispose();
		}

		// JsonRPCメッセージを送信する
		public void Send(string id, string method, JObject param, ResponseHandler callback)
		{
            if (_disposed == true)
			{
				throw new ObjectDisposedException("object already disposed.");
			}
            LogOutput("Server send " + id + " " + method);

            Connection con = GetConnection(id);
			if (con == null)
			{
				// An unknown id reports serverError through the callback instead of throwing, and
				// nothing is sent.
				callback(this, Errors.GetError(Errors.ErrorType.serverError), null);
				return;
			}

            con.SendMethod(method, param, callback);
		}
	}
}
