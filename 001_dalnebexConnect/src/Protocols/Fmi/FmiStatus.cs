namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>Status codes of the co-simulation master: the FMI status values plus the master's load failure.</summary>
public static class FmiStatus
{
    /// <summary>
    /// 0 to 4 follow the FMI status values; only LoadFailed is the master's own.
    /// </summary>
    public const int OK = 0;
    public const int Warning = 1;
    public const int Discard = 2;
    public const int Error = 3;
    public const int Fatal = 4;
    /// <summary>The master could not load or instantiate the FMU.</summary>
    public const int LoadFailed = 5;

    /// <summary>
    /// Unknown codes render as "status N" with invariant digits, for example "status 7".
    /// </summary>
    public static string Name(int status) => status switch
    {
        OK => "OK",
        Warning => "Warning",
        Discard => "Discard",
        Error => "Error",
        Fatal => "Fatal",
        LoadFailed => "LoadFailed",
        _ => "status " + status.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
