namespace dalnebex.Connect.Workers;

/// <summary>
/// Thrown when an interface task does not drain within its teardown timeout.
/// </summary>
public sealed class InterfaceTeardownTimeoutException : TimeoutException
{
    public InterfaceTeardownTimeoutException(string interfaceId)
        : base($"Interface '{interfaceId}' did not stop within its teardown timeout.")
    {
        // Kept as a property so callers can identify the stalled interface without parsing the
        // message.
        InterfaceId = interfaceId;
    }

    /// <summary>The interface whose task did not drain.</summary>
    public string InterfaceId { get; }
}
