namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>
/// Turns the master's load log into a plain cause for an FMU that could not be instantiated,
/// or null when the log names no known cause.
/// </summary>
public static class FmiLoadDiagnosis
{
    /// <summary>
    /// The first marker contained in the log decides the cause, and matching ignores case. Order
    /// therefore matters when a log holds several markers.
    /// </summary>
    private static readonly (string Marker, string Cause)[] Causes =
    [
        ("wrong ELF class", "the FMU binary was built for another architecture (32/64-bit)"),
        ("cannot open shared object file", "the FMU binary needs a shared library that is not installed"),
        ("invalid ELF header", "the FMU ships no binary usable on this platform"),
        ("is not a valid Win32 application", "the FMU binary was built for another architecture (32/64-bit)"),
        ("The specified module could not be found", "the FMU binary needs a library that is not installed"),
        ("undefined symbol", "the FMU binary does not export the FMI functions it must provide"),
        ("instantiationToken", "the FMU binary does not match its modelDescription.xml (instantiation token)"),
        ("GUID", "the FMU binary does not match its modelDescription.xml (GUID)"),
        ("license", "the FMU refused to start: its own licence check failed"),
    ];

    /// <summary>The cause named by <paramref name="log"/>; <paramref name="modelName"/> is prefixed when given.</summary>
    public static string? Describe(string log, string? modelName)
    {
        // An empty or whitespace log yields null, just like a log with no known marker.
        if (string.IsNullOrWhiteSpace(log)) return null;
        foreach (var (marker, cause) in Causes)
        {
            if (log.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                // For example, modelName "Pump" gives "FMU 'Pump' could not be loaded: …".
                var prefix = string.IsNullOrEmpty(modelName) ? "FMU" : "FMU '" + modelName + "'";
                return prefix + " could not be loaded: " + cause + ".";
            }
        }
        return null;
    }
}
