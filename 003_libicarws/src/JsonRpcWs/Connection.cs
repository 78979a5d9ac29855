/*
 * Handles the JSON-RPC 2.0 protocol over any text transport that a subclass provides through Send
 * and Close. Incoming text is parsed and checked, then either sent to a request handler looked up
 * on the parent Base, or matched by id to a pending response callback. SendMethod registers that
 * callback before sending, and the callback is removed when its reply arrives. Every outgoing
 * message goes through SendRaw, which adds the version tag.
 */
using System;
using System.Collections.Generic;

using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace libicarws.JsonRpcWs
{
    /// <summary>
    /// Gets the reply's error and result; at most one of them is non-null when the reply arrives
    /// through ProcessPayload.
    /// </summary>
    public delegate void ResponseHandler(object sender, JObject error, JObject result);

    public abstract class Connection
    {
        public string id;
        public Base parent;

        /// <summary>
        /// Pending outgoing calls keyed by request id. An entry is added by SendMethod and removed
        /// when a reply with that id arrives.
        /// </summary>
        readonly Dictionary<string, ResponseHandler> responseHandlers = new Dictionary<string, ResponseHandler>();

        public Connection(Base parent)
        {
            this.parent = parent;
        }

        public abstract void Close();
        public abstract void Send(string data);

        public void SendRaw(JObject payload)
        {
            // Writes into the caller's JObject, so the payload passed in gains the version field.
            payload["jsonrpc"] = "2.0";

            Send(JsonConvert.SerializeObject(payload, Formatting.None));
        }

        /// <summary>
        /// Text that is not valid JSON is only logged; the peer gets no parse-error reply.
        /// </summary>
        public void ProcessPayload(string data)
        {
            JObject payload = null;

            try
            {
                payload = JObject.Parse(data);
            }
            catch (JsonReaderException ex)
            {
                parent.LogOutput(ex.Message);
                return;
            }

            ProcessPayload(payload);
        }

        public void ProcessPayload(JObject payload)
        {
            string rpcid;

            // The version must be the exact string "2.0"; a number 2.0 is rejected. The error
            // reply has a null id because the id has not been read yet.
            if (payload["jsonrpc"] == null || payload["jsonrpc"].Type != JTokenType.String || (string)payload["jsonrpc"] != "2.0")
            {
                SendError(Errors.ErrorType.invalidRequest, null, new JObject { new JProperty("info", "jsonrpc must be exactly \"2.0\"") });
                return;
            }

            if (payload["id"] == null)
            {
                rpcid = null; // inconsequential here, but simplifies the design
            }
            else if (payload["id"].Type != JTokenType.String &&
                     payload["id"].Type != JTokenType.Integer &&
                     payload["id"].Type != JTokenType.Null)
            {
                SendError(Errors.ErrorType.invalidRequest, null, new JObject { new JProperty("info", "id, if provided, must be one of: null, string, number") });
                return;
            }
            else
            {
                // A JSON null id ends up as a null rpcid, the same as a missing id, so both are
                // handled as notifications below.
                rpcid = (string)payload["id"];
            }

            // if this is a method request
            if (payload["method"] != null && payload["method"].Type == JTokenType.String)
            {
                // A string "method" marks a request. Anything else falls through to reply
                // handling.
                RequestHandler handler = parent.GetHandler((string)payload["method"]);

                if (handler == null)
                {
                    SendError(Errors.ErrorType.methodNotFound, rpcid, new JObject { new JProperty("info", "no handler found for method " + (string)payload["method"]) });
                    return;
                }

                if (payload["params"] != null && payload["params"].Type != JTokenType.Object && payload["params"].Type != JTokenType.Array)
                {
                    SendError(Errors.ErrorType.invalidRequest, rpcid, new JObject { new JProperty("info", "params, if provided, must be one of: null, object, array") });
                    return;
                }


                parent.LogOutput("message method " + (string)payload["method"]);

                // With no id, the request is a notification: the handler still runs, but whatever
                // it answers is only logged and never sent.
                if (rpcid == null)
                {
                    // no reply anticipated
                    handler(this, (JObject)payload["params"], (err, reply) => {
                        parent.LogOutput("emptycallback");
                    });
                    return;
                }
                else
                {
                    // there will be a reply; send it
                    handler(this, (JObject)payload["params"], (err, reply) => {
                        parent.LogOutput("handler got callback " + err + ", " + reply);
                        // The reply must carry exactly one of error or result, or SendResult
                        // throws.
                        SendResult(rpcid, err, reply);
                    });
                    return;
                }
            }

            // A payload with neither a string method nor a result or error is rejected as an
            // invalid request.
            if (payload["result"] == null && payload["error"] == null)
            {
                SendError(Errors.ErrorType.invalidRequest, rpcid, new JObject { new JProperty("info", "replies must have either a result or error") });
                return;
            }
            // A reply with no id matches no pending call and is dropped without any answer.
            if (rpcid != null)
            {
                parent.LogOutput("message id " + rpcid + " result " + payload["result"] + " error " + payload["error"]);
                
                if (!responseHandlers.ContainsKey(rpcid) || responseHandlers[rpcid] == null)
                {
                    SendError(Errors.ErrorType.invalidRequest, rpcid, new JObject { new JProperty("info", "no response handler for id " + rpcid) });
                    return;
                }

                ResponseHandler responseHandler = responseHandlers[rpcid];
                // The entry is removed before the callback runs, so each callback fires at most
                // once, and a second reply with the same id gets the "no response handler" error.
                responseHandlers.Remove(rpcid);
                // The "as" casts turn a non-object error or result, such as a number or string,
                // into null.
                responseHandler(this, payload["error"] as JObject, payload["result"] as JObject);
            }
        }

        public void SendResult(string id, JObject error, JObject result)
        {
            JObject responsePayload = new JObject(); // some will call this response payload

            parent.LogOutput("sendResult " + id + " " + error + " " + result);

            // Both checks throw instead of sending anything, so a handler that replies with (null,
            // null) gets an exception rather than an empty response.
            if (error == null && result == null)
            {
                throw new Exception("Must have an error or a result."); // You have done a Bad Thing
            }
            else if (error != null && result != null)
            {
                throw new Exception("Cannot have both an error and a result"); // You have completely failed at programming
            }
            
            responsePayload["id"] = id;
            if (error != null)
            {
                responsePayload["error"] = error;
            }
            else if (result != null)
            {
                responsePayload["result"] = result;
            }

            SendRaw(responsePayload);
        }

        public void SendMethod(string method, JObject param, ResponseHandler callback)
        {
            // A fresh GUID string is used for each call, so ids do not collide with earlier
            // pending calls.
            string id = System.Guid.NewGuid().ToString();

            if (method == null || method.Length <= 0)
            {
                throw new ArgumentException("method must be a non-empty string");
            }

            if (param != null && param.Type != JTokenType.Object && param.Type != JTokenType.Array)
            {
                throw new ArgumentException("params, if provided,  must be an array, object or null");
            }

            parent.LogOutput("sendMethod " + method + " " + id);

            // A handler is always registered, even a default one that only logs, so the reply to
            // every call finds an entry and is not answered with an error.
            if (callback != null)
            {
                // Registration happens before SendRaw, so a reply that arrives while Send is still
                // in progress can already be matched.
                responseHandlers[id] = callback;
            }
            else
            {
                responseHandlers[id] = (sender, error, result) => {
                    parent.LogOutput("emptycallback");
                };
            }

            JObject methodPayload = new JObject();
            methodPayload["id"] = id;
            methodPayload["method"] = method;

            if (param != null)
            {
                methodPayload["params"] = param;
            }

            SendRaw(methodPayload);
        }

        public void SendError(Errors.ErrorType errType, string rpcid, JObject data)
        {
            parent.LogOutput("sendError " + errType);

            JObject responsePayload = new JObject(); // some will call this response payload

            // rpcid may be null, and the error is then sent with a JSON null id.
            responsePayload["id"] = rpcid;
            responsePayload["error"] = Errors.GetError(errType, data);

            SendRaw(responsePayload);
        }
    }
}
