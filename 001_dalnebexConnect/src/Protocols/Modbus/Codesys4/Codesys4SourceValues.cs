namespace dalnebex.Connect.Protocols.Modbus.Codesys4;

/// <summary>Kinds of a difference between the configured signals and the CODESYS project.</summary>
public static class Codesys4ConflictKind
{
    /// <summary>
    /// SignalMissingFromProject: configured only. SignalMismatch: present on both sides but
    /// different. SourceSignalNotConfigured: project only.
    /// </summary>
    public const string SignalMissingFromProject = "SignalMissingFromProject";
    public const string SignalMismatch = "SignalMismatch";
    public const string SourceSignalNotConfigured = "SourceSignalNotConfigured";
}

/// <summary>Source status values besides the preview outcomes.</summary>
public static class SourceStatusValues
{
    /// <summary>No project source is configured for the interface.</summary>
    public const string Absent = "Absent";

    /// <summary>The configured project cannot be read as a CODESYS Modbus project.</summary>
    public const string Unsupported = "Unsupported";
}
