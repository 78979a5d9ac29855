using System.Linq;
using libicarws.JsonRpcWs;
using Options = libicarws.WebSocket.Options;
using Newtonsoft.Json.Linq;
using Xunit;

namespace iCarTablet.Tests
{
    public class JsonRpcTests
    {
        private const ushort Port = 2031;

        private static Server StartServer()
        {
            var server = new Server();
            // The handler answers with a null error and the request's params as the result.
            server.Expose("echo", (sender, param, reply) => reply(null, param));
            server.Start(new Options { host = "127.0.0.1", port = Port }, () => { });
            return server;
        }

        [Fact]
        public void RequestGetsItsHandlersResultUnderTheSameId()
        {
            using (StartServer())
            using (var client = new RpcClient(Port))
            {
                client.Send("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"echo\",\"params\":{\"a\":1}}");
                var reply = client.Receive();
                // The id is read as a string, so the assertion accepts "7" whether the server
                // returns it as a number or as a string.
                Assert.Equal("7", (string)reply["id"]);
                Assert.Equal("2.0", (string)reply["jsonrpc"]);
                Assert.Equal(1, (int)reply["result"]["a"]);
            }
        }

        [Fact]
        public void BrokenRequestsGetTheirErrors()
        {
            using (StartServer())
            using (var client = new RpcClient(Port))
            {
                // Here jsonrpc is a number, not the string "2.0". The request is invalid, and the
                // reply's id is null.
                client.Send("{\"jsonrpc\":2.0,\"id\":1,\"method\":\"echo\"}");
                var reply = client.Receive();
                Assert.Equal(-32600, (int)reply["error"]["code"]);
                Assert.Equal(JTokenType.Null, reply["id"].Type);

                client.Send("{\"jsonrpc\":\"2.0\",\"id\":true,\"method\":\"echo\"}");
                Assert.Equal(-32600, (int)client.Receive()["error"]["code"]);

                // An unknown method gets -32601 and keeps the request's id.
                client.Send("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"nothing\"}");
                reply = client.Receive();
                Assert.Equal(-32601, (int)reply["error"]["code"]);
                Assert.Equal("2", (string)reply["id"]);

                // Params given as a string, and a request with no method, each get -32600 with
                // their id kept.
                client.Send("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"echo\",\"params\":\"x\"}");
                reply = client.Receive();
                Assert.Equal(-32600, (int)reply["error"]["code"]);
                Assert.Equal("3", (string)reply["id"]);

                client.Send("{\"jsonrpc\":\"2.0\",\"id\":4}");
                reply = client.Receive();
                Assert.Equal(-32600, (int)reply["error"]["code"]);
                Assert.Equal("4", (string)reply["id"]);
            }
        }

        [Fact]
        public void TextThatIsNotJsonAndRequestsWithoutIdGetNoReply()
        {
            using (StartServer())
            using (var client = new RpcClient(Port))
            {
                // Had either of the first two messages been answered, the first Receive would
                // return that reply and not the one with id 5.
                client.Send("not json");
                client.Send("{\"jsonrpc\":\"2.0\",\"method\":\"echo\",\"params\":{}}");
                client.Send("{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"echo\",\"params\":{}}");
                Assert.Equal("5", (string)client.Receive()["id"]);
            }
        }

        [Fact]
        public void ServerSendReachesTheClientAndItsReplyReachesTheCallback()
        {
            using (var server = StartServer())
            using (var client = new RpcClient(Port))
            {
                // The server's connections are keyed by connection id, so the test waits until
                // this client has been registered.
                RpcClient.WaitUntil(() => server.connections.Count == 1);
                JObject gotError = null, gotResult = null;
                server.Send(server.connections.Keys.Single(), "ping", new JObject { ["n"] = 1 }, (sender, error, result) =>
                {
                    gotError = error;
                    gotResult = result;
                });
                var request = client.Receive();
                Assert.Equal("ping", (string)request["method"]);
                Assert.Equal(1, (int)request["params"]["n"]);
                // The client answers with the id from the server's request, so that the reply can
                // be matched to the callback.
                client.Send(new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], ["result"] = new JObject { ["pong"] = 2 } }.ToString());
                RpcClient.WaitUntil(() => gotResult != null);
                Assert.Null(gotError);
                Assert.Equal(2, (int)gotResult["pong"]);

                // An unknown connection id fails at once: the callback receives -32000 before Send
                // returns, so no wait is needed.
                server.Send("no-such-connection", "ping", null, (sender, error, result) => gotError = error);
                Assert.Equal(-32000, (int)gotError["code"]);
            }
        }
    }
}
