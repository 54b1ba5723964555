using System;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>Raised when a PVI PLC discovery fails; carries the PVI error code.</summary>
public sealed class PviDiscoveryException : Exception
{
    /// <summary>
    /// Zero is the default when no PVI error code is available.
    /// </summary>
    public PviDiscoveryException(string message, int errorCode = 0, Exception? inner = null)
        : base(message, inner)
    {
        ErrorCode = errorCode;
    }

    public int ErrorCode { get; }
}
