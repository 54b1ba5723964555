using System;
using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Protocols.Festo
{
    /// <summary>
    /// An error reported by the RSC remote side, carrying the protocol's own error details.
    /// </summary>
    internal sealed partial class FestoRscException : Exception
    {
        /// <summary>The remote error type.</summary>
        internal string? RemoteType { get; }

        /// <summary>The remote error type name.</summary>
        internal string? RemoteTypeName { get; }

        /// <summary>The remote error message.</summary>
        internal string? RemoteMessage { get; }

        /// <summary>Inner errors reported by the remote side.</summary>
        internal JArray? InnerErrors { get; }
    }
}
