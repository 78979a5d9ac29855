/*
 * Builds JSON-RPC error objects. A static table maps each ErrorType to its standard code and
 * message, and the GetError overloads copy those values into a new object that can carry optional
 * data. Callers such as Connection.SendError pass an ErrorType plus extra info.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace libicarws.JsonRpcWs
{
    public static class Errors
    {
        /// <summary>
        /// Filled once by the static constructor, with one template for each of the six ErrorType
        /// values.
        /// </summary>
        public static Dictionary<ErrorType, JObject> ErrorObjects = new Dictionary<ErrorType, JObject>();

        static Errors()
        {
            // The codes are the reserved JSON-RPC 2.0 codes; all of them fit in a short, whose
            // lowest value is -32768.
            ErrorObjects[ErrorType.parseError] = (JObject)JToken.FromObject(new ErrorObject
            {
                code = -32700,
                message = "Parse error"
            });
            ErrorObjects[ErrorType.invalidRequest] = (JObject)JToken.FromObject(new ErrorObject
            {
                code = -32600,
                message = "Invalid Request"
            });
            ErrorObjects[ErrorType.methodNotFound] = (JObject)JToken.FromObject(new ErrorObject
            {
                code = -32601,
                message = "Method not found"
            });
            ErrorObjects[ErrorType.invalidParams] = (JObject)JToken.FromObject(new ErrorObject
            {
                code = -32602,
                message = "Invalid params"
            });
            ErrorObjects[ErrorType.internalError] = (JObject)JToken.FromObject(new ErrorObject
            {
                code = -32603,
                message = "Internal error"
            });
            ErrorObjects[ErrorType.serverError] = (JObject)JToken.FromObject(new ErrorObject
            {
                code = -32000,
                message = "Server error"
            });
        }

        public static JObject GetError(ErrorType type)
        {
            return GetError(type, null);
        }

        public static JObject GetError(ErrorType type, JObject data)
        {
            // This throws only for a cast value outside the enum, since the constructor fills in
            // every defined member.
            if (!ErrorObjects.ContainsKey(type))
            {
                throw new Exception("Invalid error type");
            }

            short code = (short)ErrorObjects[type]["code"];
            string message = (string)ErrorObjects[type]["message"];

            return GetError(code, message, data);
        }

        /// <summary>
        /// Builds a new JObject on each call, so adding "data" never changes the templates in
        /// ErrorObjects.
        /// </summary>
        public static JObject GetError(short code, string message, JObject data)
        {
            JObject error = (JObject)JToken.FromObject(new ErrorObject
            {
                code = code,
                message = message
            });

            // "data" is left out entirely when it is null, rather than written as a JSON null.
            if (data != null)
            {
                error["data"] = data;
            }

            return error;
        }
        public enum ErrorType
        {
            parseError,
            invalidRequest,
            methodNotFound,
            invalidParams,
            internalError,
            serverError
        }

        [JsonObject]
        public class ErrorObject
        {
            [JsonProperty("code")]
            public short code;

            [JsonProperty("message")]
            public string message;
        }
    }
}
