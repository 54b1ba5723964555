namespace dalnebex.Connect.Core;

/// <summary>
/// The fallback copy kept beside a connect file before it is overwritten or deleted
/// (the same suffix <see cref="ConfigStore"/> uses for the host config backup).
/// </summary>
public static class ConnectProfileSettingsSnapshot
{
    /// <summary>Suffix appended to a connect file's path for its fallback copy.</summary>
    public const string FallbackSuffix = ".bak";
}
