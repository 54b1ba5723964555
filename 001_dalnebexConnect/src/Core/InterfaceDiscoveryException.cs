namespace dalnebex.Connect.Core;

/// <summary>
/// Discovery cannot describe the interface in its present state (no configuration, no peer, no answer);
/// the message says what the operator must do first.
/// </summary>
public sealed class InterfaceDiscoveryException : Exception
{
    public InterfaceDiscoveryException(string message) : base(message)
    {
    }

    public InterfaceDiscoveryException(string message, Exception? inner) : base(message, inner)
    {
    }
}
