/*
 * Settings for a WebSocket endpoint, defaulting to localhost port 8080.
 */
namespace libicarws.WebSocket
{
    public class Options
    {
        public bool isSecure;
        public ushort port = 8080;
        public string host = "localhost";
        public string path = "";
    }
}
