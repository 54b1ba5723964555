namespace dalnebex.Connect.Mcp;

/// <summary>Roles a bridge client announces in its status message.</summary>
public static class ClientRoles
{
    public const string Server = "server";
}

/// <summary>The command classes a bridge offers unless configured otherwise.</summary>
public static class CommandRegistry
{
    /// <summary>
    /// The value is a comma-separated list, so by default both safe and write classes are offered.
    /// </summary>
    public const string DefaultCommandClasses = "safe,write";
}
