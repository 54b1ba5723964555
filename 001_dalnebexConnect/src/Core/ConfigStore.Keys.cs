namespace dalnebex.Connect.Core;

public sealed partial class ConfigStore
{
    /// <summary>Application configuration key of the data directory override (see <see cref="RuntimeLayoutResolver.DataPathKey"/>).</summary>
    public const string ConfiguredDataDirKey = RuntimeLayoutResolver.DataPathKey;
}
