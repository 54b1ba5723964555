namespace dalnebex.Connect.Core;

/// <summary>Configuration keys the backup service shares with the path resolution.</summary>
public static class BackupServiceFacade
{
    /// <summary>
    /// The configured data path the backup service archives; the same key overrides the data root
    /// (<see cref="RuntimeLayoutResolver.DataPathKey"/>).
    /// </summary>
    public const string BackupConfigKey = RuntimeLayoutResolver.DataPathKey;
}
