namespace dalnebex.Connect.Core;

/// <summary>The setting keys a picked web source is stored under.</summary>
public static class WebSource
{
    /// <summary>A repository web root, served verbatim ("Web:DevRoot").</summary>
    public const string RootSetting = WebHostModeResolver.DevRootKey;

    /// <summary>The workspace holding the web package folder ("Web:ProjectRoot").</summary>
    public const string WorkspaceRootSetting = WebProjectRootSetting.Key;
}
