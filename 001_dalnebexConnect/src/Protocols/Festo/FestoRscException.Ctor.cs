using System;
using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Protocols.Festo
{
    internal sealed partial class FestoRscException
    {
        /// <summary>Builds the exception from the host's error object
        /// <c>{type, typeName, message, innerErrors}</c> of a failed operation.</summary>
        internal FestoRscException(string op, JObject error)
            : base(op + ": " + ((string?)error["message"] ?? (string?)error["typeName"] ?? (string?)error["type"] ?? "RSC error"))
        {
            // The base message uses the first present of message, typeName and type, or "RSC
            // error" when all three are missing.
            RemoteType = (string?)error["type"];
            RemoteTypeName = (string?)error["typeName"];
            RemoteMessage = (string?)error["message"];
            // A missing key or a non-array value leaves InnerErrors null.
            InnerErrors = error["innerErrors"] as JArray;
        }
    }
}
