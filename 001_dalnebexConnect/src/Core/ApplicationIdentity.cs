/*
 * Fixed names and the loopback server address of the installed program, as compile-time constants.
 */
namespace dalnebex.Connect.Core;

/// <summary>Names the installed program goes by.</summary>
public static class ApplicationIdentity
{
    public const string ShortDisplayName = "Connect";
    public const string ProgramsFolderName = "dalnebex";
    public const string ServerExecutableName = "dalnebex.Connect.exe";
    public const string LocalServerUrl = "http://127.0.0.1:5100";
}
