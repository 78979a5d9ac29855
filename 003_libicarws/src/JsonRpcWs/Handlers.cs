/*
 * Declares the signatures for method handlers and log output used by the JSON-RPC layer.
 */
using System;

using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace libicarws.JsonRpcWs
{
    /// <summary>
    /// The reply action takes (error, result); Connection passes exactly one of them on to
    /// SendResult.
    /// </summary>
    public delegate void RequestHandler(object sender, JObject param, Action<JObject, JObject> reply);
    public delegate void LogOutputHandler(string str);
}
