namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>Names of the SolidCraft installation and its control-channel files.</summary>
internal static class SolidCraftProtocol
{
    /// <summary>Source name of designs read from SolidCraft.</summary>
    public const string Source = "solidcraft";
    /// <summary>
    /// The installation folder name; the control folder lies below it.
    /// </summary>
    public const string ApplicationFolder = "SolidCraft";
    public const string ProgramsFolder = "Programs";
    public const string ExeName = "SolidCraft.exe";
    /// <summary>
    /// Without the ".exe" suffix, unlike ExeName.
    /// </summary>
    public const string SolidCraftProcessName = "SolidCraft";

    /// <summary>Folder below the application folder where a running SolidCraft announces its control port.</summary>
    public const string ControlFolderName = "control";
    /// <summary>Holds the control port of the running instance.</summary>
    public const string PortFileName = "port";
    /// <summary><c>{port}.json</c>: written by the listening instance, holds its login token.</summary>
    public const string DiscoveryFileSuffix = ".json";
    /// <summary><c>{port}.pid</c>: the process id of the instance on that port.</summary>
    public const string RestartFileSuffix = ".pid";
    /// <summary>Process id file of instances that predate the port-named one.</summary>
    public const string LegacyRestartFileName = "solidcraft.pid";

    /// <summary>
    /// File extension including the leading dot.
    /// </summary>
    public const string SmodExtension = ".smod";
    public const string PortArgument = "--port";
}
